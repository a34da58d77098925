/*
 * Checks VELReader on byte buffers written to temp files. A filled INFO record must give every
 * Info value, the sample DATA file must give three timed log lines, and junk or a missing path
 * must leave Log and Info at zero. The other test classes reuse WriteTempFile and DataFile, so the
 * counts and times asserted here are the ones they rely on.
 */
using System;
using System.IO;
using PelveTia.VELReader;
using Xunit;

namespace EnergyLogReader.Tests
{
    public class VELReaderTests
    {
        /// <summary>
        /// A DATA file: start 2010-03-15 14:30, two records, a marker with a new start time
        /// (2010-03-16 08:00), one record, the end marker and one record after it.
        /// </summary>
        internal static readonly byte[] DataFile =
        {
            0xE0, 0xC5, 0xEA, 0x03, 0x0F, 0x0A, 0x0E, 0x1E,
            0x09, 0x0E, 0x03, 0xE8, 0x5F,
            0x09, 0x0E, 0x03, 0xE8, 0x5F,
            0xE0, 0xC5, 0xEA, 0x03, 0x10, 0x0A, 0x08, 0x00,
            0x09, 0x0E, 0x03, 0xE8, 0x5F,
            0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
            0x09, 0x0E, 0x03, 0xE8, 0x5F
        };

        /// <summary>
        /// Each call gets its own file from GetTempFileName, so one test can write several buffers
        /// without clashes.
        /// </summary>
        internal static string WriteTempFile(byte[] content)
        {
            string sFile = Path.GetTempFileName();
            File.WriteAllBytes(sFile, content);
            return sFile;
        }

        [Fact]
        public void InfoFileGivesEveryValue()
        {
            byte[] info = new byte[102];
            // Only the leading block and the nine bytes at offset 84 are set; every other byte
            // stays zero.
            new byte[] { 0x49, 0x4E, 0x46, 0x4F, 0x3A, 0x00, 0x30, 0x39, 0x00, 0x04, 0xB0, 0x00, 0x02, 0x58 }.CopyTo(info, 0);
            new byte[] { 7, 0, 1, 4, 5, 0, 0, 9, 8 }.CopyTo(info, 84);

            VELReader reader = new VELReader();
            reader.Read(WriteTempFile(info));

            Assert.Equal(12.345M, reader.Info.TotalPowerConsumed);
            Assert.Equal(12.00M, reader.Info.TotalRecoredTime);
            Assert.Equal(6.00M, reader.Info.TotalOnTime);
            Assert.Equal(7, reader.Info.UnitID);
            Assert.Equal(0.145M, reader.Info.Tariff1);
            Assert.Equal(0.098M, reader.Info.Tariff2);
            // The tariff totals are consumption times tariff: 12.345 × 0.145 = 1.790025 and 12.345
            // × 0.098 = 1.20981.
            Assert.Equal(1.790025M, reader.Info.TotalPowerOnTariff1);
            Assert.Equal(1.20981M, reader.Info.TotalPowerOnTariff2);
            // An INFO file adds no log lines.
            Assert.Empty(reader.Log);
        }

        [Fact]
        public void DataFileLogsReadingsUntilTheEndMarkerAndRestartsAtANewStartTime()
        {
            VELReader reader = new VELReader();
            reader.Read(WriteTempFile(DataFile));

            // Three lines, because the record after the end marker is ignored.
            Assert.Equal(3, reader.Log.Count);
            Assert.Equal(new DateTime(2010, 3, 15, 14, 30, 0), reader.Log[0].LogTime);
            // Each record moves the time forward one minute from the start; the second start
            // marker resets it to 08:00 on the next day.
            Assert.Equal(new DateTime(2010, 3, 15, 14, 31, 0), reader.Log[1].LogTime);
            Assert.Equal(new DateTime(2010, 3, 16, 8, 0, 0), reader.Log[2].LogTime);
            Assert.All(reader.Log, ll => Assert.Equal(231.8M, ll.Voltage));
            // FileTime stays at the file's first start time even after the log time is reset.
            Assert.Equal(new DateTime(2010, 3, 15, 14, 30, 0), reader.Log[2].FileTime);
            // HexDataString is the record's five bytes in uppercase hex.
            Assert.Equal("090E03E85F", reader.Log[0].HexDataString);
            Assert.Equal(1.000M, reader.Log[0].Current);
            Assert.Equal(0.95M, reader.Log[0].PowerFactor);
            // 220.21 equals Voltage × Current × PowerFactor: 231.8 × 1.000 × 0.95.
            Assert.Equal(220.21M, reader.Log[0].W);
        }

        [Fact]
        public void InvalidOrMissingFileLeavesLogAndInfoEmpty()
        {
            VELReader reader = new VELReader();
            reader.Read(WriteTempFile(new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 }));
            // A path that does not exist is also read; neither call throws, and both leave the
            // reader empty.
            reader.Read(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

            Assert.Empty(reader.Log);
            Assert.Equal(0M, reader.Info.TotalPowerConsumed);
            Assert.Equal(0, reader.Info.UnitID);
            Assert.Equal(0M, reader.Info.Tariff1);
        }
    }
}
