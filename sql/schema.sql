-- The tables the libraries read, in SQL that SQL Server, MySQL/MariaDB and SQLite all take.
CREATE TABLE sTerminal (TerminalNum int, UserName nvarchar(50), UserPwd nvarchar(64), InnerVersion nvarchar(16), ModelCode nvarchar(20));
CREATE TABLE sTimeArea (ID int, TimeNum int, Holiday int,
  Week1 int, Week2 int, Week3 int, Week4 int, Week5 int, Week6 int, Week7 int,
  sTime1 datetime, sTime2 datetime, sTime3 datetime, sTime4 datetime, sTime5 datetime, sTime6 datetime, sTime7 datetime,
  eTime1 datetime, eTime2 datetime, eTime3 datetime, eTime4 datetime, eTime5 datetime, eTime6 datetime, eTime7 datetime);
CREATE TABLE sTimeAreaExpand (ID int, TimeNum int,
  TimeArea11 nvarchar(11), TimeArea12 nvarchar(11), TimeArea13 nvarchar(11), TimeArea14 nvarchar(11),
  TimeArea21 nvarchar(11), TimeArea22 nvarchar(11), TimeArea23 nvarchar(11), TimeArea24 nvarchar(11),
  TimeArea31 nvarchar(11), TimeArea32 nvarchar(11), TimeArea33 nvarchar(11), TimeArea34 nvarchar(11),
  TimeArea41 nvarchar(11), TimeArea42 nvarchar(11), TimeArea43 nvarchar(11), TimeArea44 nvarchar(11),
  TimeArea51 nvarchar(11), TimeArea52 nvarchar(11), TimeArea53 nvarchar(11), TimeArea54 nvarchar(11),
  TimeArea61 nvarchar(11), TimeArea62 nvarchar(11), TimeArea63 nvarchar(11), TimeArea64 nvarchar(11),
  TimeArea71 nvarchar(11), TimeArea72 nvarchar(11), TimeArea73 nvarchar(11), TimeArea74 nvarchar(11),
  TimeArea81 nvarchar(11), TimeArea82 nvarchar(11), TimeArea83 nvarchar(11), TimeArea84 nvarchar(11));
CREATE TABLE sHoliday (ID int, StartDate datetime, EndDate datetime);
CREATE TABLE mDoorOftenStatus (ID int, DoorNumCmb int, OftenTime int, WeekHoliday int);
CREATE TABLE sVersion (xVer nvarchar(20), xRemark nvarchar(100), xEnabled int);
CREATE TABLE sSystemPara (EnFirstCard int, enClearWarrant int, DeviceJoinType int);
CREATE TABLE sSystemParameter (ID int);
CREATE TABLE sOperator (OperaRole nvarchar(10), OperaOperation nvarchar(200));
CREATE TABLE sTxcode (ID int);
CREATE TABLE sTxcodeModel (ModelCode nvarchar(20), TxcodeMember nvarchar(200));
CREATE TABLE sGroupDoor (ID int);
CREATE TABLE mDuressCard (ID int);
