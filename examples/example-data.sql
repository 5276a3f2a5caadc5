-- The example's database: one edition, one terminal (login admin / 123456, the password stored as
-- EncryptDecrypt.Encrypt of each half) and one time zone.
INSERT INTO sVersion (xVer, xRemark, xEnabled) VALUES ('7878', '', 1);
INSERT INTO sTerminal (TerminalNum, UserName, UserPwd, InnerVersion, ModelCode)
  VALUES (10001, 'admin', '8E6E6E61801FEEFE423CB9198FEFDD2A', '', '');
INSERT INTO sTimeArea (ID, TimeNum, Holiday, Week1, Week2, Week3, Week4, Week5, Week6, Week7,
  sTime1, eTime1, sTime2, eTime2, sTime3, eTime3, sTime4, eTime4, sTime5, eTime5, sTime6, eTime6, sTime7, eTime7)
  VALUES (1, 1, 0, 1, 1, 1, 1, 1, 0, 0, '1900-01-01 08:00', '1900-01-01 12:00', '1900-01-01 13:30', '1900-01-01 18:00',
  '1900-01-01 00:00', '1900-01-01 00:00', '1900-01-01 00:00', '1900-01-01 00:00', '1900-01-01 00:00', '1900-01-01 00:00',
  '1900-01-01 00:00', '1900-01-01 00:00', '1900-01-01 00:00', '1900-01-01 00:00');
