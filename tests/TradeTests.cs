/*
 * Tests both Trade frame codecs, gFunction's (gf::) and MyReader's, by building frames with each
 * encoder and decoding them with both decoders. The traced frames are B7, a source byte, a
 * two-byte device number, a length byte, the command, snr or data bytes, a two-byte checksum and a
 * closing B7. All test classes share one collection, so they run one after another over the shared
 * Setup.ini and database.
 */
extern alias gf;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace Tests
{
    /// <summary>
    /// Both parts' frame codecs: gFunction's (gf::) and MyReader's, through Encoder and Decoder.
    /// </summary>
    public class TradeTests
    {
        /// <summary>
        /// The constructor deletes this file before every test, so no test runs with settings left
        /// by another.
        /// </summary>
        public static readonly string SetupIni = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.ini");

        public TradeTests()
        {
            File.Delete(SetupIni);
        }

        /// <summary>
        /// The third entry calls the five-argument overload with an empty version string, so both
        /// MyReader overloads are checked against the same frames.
        /// </summary>
        public static Func<int, byte, int, byte[], byte[]>[] Encoders()
        {
            return new Func<int, byte, int, byte[], byte[]>[]
            {
                new gf::gFunction.Trade().Encoder,
                new gFunction.Trade().Encoder,
                (d, t, s, b) => new gFunction.Trade().Encoder(d, t, s, b, ""),
            };
        }

        /// <summary>
        /// A delegate type is needed because Func cannot declare a ref parameter.
        /// </summary>
        public delegate string DecodeFn(byte[] frame, int device, ref byte[] data);

        public static readonly DecodeFn[] Decoders = { new gf::gFunction.Trade().Decoder, new gFunction.Trade().Decoder };

        public static string Decode(byte[] frame, int device, out byte[] data, int which)
        {
            data = null;
            // Each call gets its own copy of the frame, so the same array can go through both
            // decoders and later asserts.
            return Decoders[which]((byte[])frame.Clone(), device, ref data);
        }

        public static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }

        [Fact]
        public void Snr_command_builds_the_exact_frame_and_decodes()
        {
            foreach (var enc in Encoders())
            {
                byte[] frame = enc(123456, 0x24, 0x01020304, null);
                // 3039 is the device as 12345 and 05 counts the command plus four snr bytes. The
                // checksum 009D is the sum 01+30+39+05+24+01+02+03+04 = 157 = 0x9D, taken from the
                // source byte through the last snr byte.
                Assert.Equal("B7013039052401020304009DB7", Hex(frame));
                byte[] data;
                Assert.Equal("2401020304", Decode(frame, 12345, out data, 0));
                Assert.Equal("2401020304", Decode(frame, 12345, out data, 1));

                // A device number under five digits is padded as the decoders pad it.
                frame = enc(1234, 0x24, 0x01020304, null);
                Assert.StartsWith("B70104D205", Hex(frame));
                Assert.Equal("2401020304", Decode(frame, 1234, out data, 0));
                Assert.Equal("2401020304", Decode(frame, 1234, out data, 1));
            }
        }

        [Fact]
        public void Clock_command_carries_seven_bcd_bytes()
        {
            foreach (var enc in Encoders())
            {
                DateTime before, after;
                byte[] frame;
                do
                {
                    before = DateTime.Now;
                    frame = enc(12345, 0x1C, 0, null);
                    after = DateTime.Now;
                } while (before.Date != after.Date);
                byte[] data;
                string hex = Decode(frame, 12345, out data, 1);
                Assert.Equal(8, data.Length);
                Assert.Equal((byte)0x1C, data[0]);
                // BCD means the two hex digits of each byte read as the decimal value, e.g. year
                // 24 is stored as 0x24.
                Assert.Equal((before.Year % 100).ToString("D2"), data[1].ToString("X2"));
                Assert.Equal(before.Month.ToString("D2"), data[2].ToString("X2"));
                // The frame numbers weekdays 1–7 with Sunday as 7, while DayOfWeek gives Sunday 0.
                int week = before.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)before.DayOfWeek;
                Assert.Equal(week, data[4]);
            }
        }

        [Fact]
        public void Marker_bytes_in_data_are_escaped_and_restored()
        {
            foreach (var enc in Encoders())
            {
                byte[] frame = enc(12345, 0xFF, 0, new byte[] { 0xB7, 0xBE, 0x01 });
                // B7 in the data becomes BE BF and BE becomes BE BD. The length 04 counts the
                // unescaped command and three data bytes, and the two extra escape bytes give 14
                // bytes in all.
                Assert.StartsWith("B701303904FFBEBFBEBD01", Hex(frame));
                Assert.Equal(14, frame.Length);
                byte[] data;
                Assert.Equal("FFB7BE01", Decode(frame, 12345, out data, 0));
                Assert.Equal("FFB7BE01", Decode(frame, 12345, out data, 1));
            }
        }

        [Fact]
        public void Long_reply_checks_the_low_16_bits_of_its_sum()
        {
            // 300 data bytes of FF: the length byte holds 300 - 256 and the sum is 76650 = 0x12B6A.
            byte[] reply = new byte[308];
            new byte[] { 0xB7, 0x01, 0x30, 0x39, 0x2C }.CopyTo(reply, 0);
            for (int i = 5; i < 305; i++) reply[i] = 0xFF;
            new byte[] { 0x2B, 0x6A, 0xB7 }.CopyTo(reply, 305);
            byte[] data;
            Assert.Equal(new string('F', 600), Decode(reply, 12345, out data, 0));
            Assert.Equal(new string('F', 600), Decode(reply, 12345, out data, 1));
            // The overload without a device number returns text starting with the reply's own
            // header in hex.
            Assert.StartsWith("B70130392C", new gf::gFunction.Trade().Decoder((byte[])reply.Clone(), ref data));
            Assert.StartsWith("B70130392C", new gFunction.Trade().Decoder((byte[])reply.Clone(), ref data));
        }

        [Fact]
        public void Decoder_names_each_fault()
        {
            byte[] good = new gFunction.Trade().Encoder(12345, 0x24, 7, null);
            byte[] badStart = (byte[])good.Clone(); badStart[0] = 0x00;
            byte[] badEnd = (byte[])good.Clone(); badEnd[badEnd.Length - 1] = 0x00;
            byte[] badSum = (byte[])good.Clone(); badSum[badSum.Length - 2]++;
            // The length byte is part of the checksum, so bumping the checksum too leaves only the
            // length mismatch to be reported.
            byte[] badLen = (byte[])good.Clone(); badLen[4]++; badLen[badLen.Length - 2]++;
            for (int which = 0; which < 2; which++)
            {
                byte[] data;
                Assert.Equal("Err:设备无应答！", Decode(new byte[0], 12345, out data, which));
                Assert.Equal("Err:非Castle应答包！", Decode(new byte[] { 0xB7, 1, 2, 0xB7 }, 12345, out data, which));
                Assert.Equal("Err:首标记错误！", Decode(badStart, 12345, out data, which));
                Assert.Equal("Err:结束符错误！", Decode(badEnd, 12345, out data, which));
                Assert.Equal("Err:校验和错误！", Decode(badSum, 12345, out data, which));
                Assert.Equal("Err:非请求终端的应答包！", Decode(good, 54321, out data, which));
                Assert.Equal("Err:应答包长度与应答包中指示的包长度不相符！", Decode(badLen, 12345, out data, which));
                // After every fault the data argument is still null.
                Assert.Null(data);
            }
        }

        [Fact]
        public void Versions_in_the_HW32_list_get_source_0x11_and_wider_fields()
        {
            var trade = new gFunction.Trade();
            // For version 700B the source byte is 11 and command 0x32 takes a three-byte snr
            // (length 04). For 0102 the source byte stays 01 and the snr is two bytes (length 03).
            Assert.StartsWith("B71130390432010203", Hex(trade.Encoder(12345, 0x32, 0x010203, null, "700B")));
            Assert.StartsWith("B701303903320203", Hex(trade.Encoder(12345, 0x32, 0x0203, null, "0102")));
            Assert.StartsWith("B711303905D001020304", Hex(trade.Encoder(12345, 0xD0, 0x01020304, null, "7201")));
        }
    }
}
