using System;
using System.Collections.Generic;
using System.IO;

namespace PelveTia.VELReader
{
    public class VELReader
    {
        private enum ElFileTypes
        {
            INVALID = 0,
            INFO = 1,
            DATA = 2
        };

        public InfoClass Info;
        public List<LogLine> Log;

        public VELReader()
        {
            Info = new InfoClass();
            Log = new List<LogLine>();
        }

        public void Read(string file)
        {
            Console.WriteLine("ElReader: Read({0})", file);

            ReadFile(file);
        }


        /// <summary>
        /// Detects the file type and reads an INFO or DATA file
        /// </summary>
        /// <param name="sFilename">
        /// The filename (and path) of the binary file
        /// </param>
        private void ReadFile(string sFilename)
        {
            // Does the file exist?
            if (!File.Exists(sFilename)) { return; }

            // Open the file connection
            BinaryReader bdr = new BinaryReader(File.Open(sFilename, FileMode.Open));

            // Detect filetype (INFO or DATA)
            ElFileTypes t = ElFileTypes.INVALID;

            try
            {
                // Try to read the first 5 bytes of the file
                byte[] bHeaderBuffer = new byte[5];
                // The header is read through its own reader and closed in finally, so the reader
                // that Info.Read or ReadDataFile opens later can open the file again. A file
                // shorter than 5 bytes stays INVALID.
                int iHeadderCount = bdr.Read(bHeaderBuffer, 0, 5);

                // If 5 bytes read... all good...
                if (iHeadderCount == 5)
                {
                    // The bytes spell "INFO:". Only a file that starts with this text is handed to
                    // InfoClass.
                    if ((bHeaderBuffer[0] == 0x49) && //'I'
                        (bHeaderBuffer[1] == 0x4E) && //'N'
                        (bHeaderBuffer[2] == 0x46) && //'F'
                        (bHeaderBuffer[3] == 0x4F) && //'O'
                        (bHeaderBuffer[4] == 0x3A)) // ':'
                    {
                        // Yep... its a INFO file...
                        t = ElFileTypes.INFO;
                    }

                    // Only the first 3 bytes mark a DATA file. ReadDataFile skips these same 3
                    // bytes before it reads the start time.
                    if ((bHeaderBuffer[0] == 0xE0) &&
                        (bHeaderBuffer[1] == 0xC5) &&
                        (bHeaderBuffer[2] == 0xEA))
                    {
                        t = ElFileTypes.DATA;
                    }
                }

            }
            catch (EndOfStreamException)
            {
            }
            finally
            {
                bdr.Close();
            }


            // An INVALID file is ignored without any message, so nothing is added to Info or Log.
            switch (t)
            {
                case ElFileTypes.INVALID:
                    break;
                case ElFileTypes.INFO:
                    Info.Read(sFilename);
                    break;
                case ElFileTypes.DATA:
                    ReadDataFile(sFilename);
                    break;
            }

        }

        /// <summary>
        /// Reads a EL power consumption DATA file
        /// </summary>
        private void ReadDataFile(string sFilename)
        {

            // Does the file exist?
            if (!File.Exists(sFilename)) { return; }

            // Open the file connection
            BinaryReader bdr = new BinaryReader(File.Open(sFilename, FileMode.Open));

            // The return value is ignored. The stream only has to move past the 3-byte marker that
            // ReadFile has already checked.
            byte[] bBuffer = new byte[3]; // For EL file type. should read 'E0 C5 EA'
            
            bdr.Read(bBuffer, 0, 3);
            int iInsert = 0;

            DateTime dtStartTime = System.DateTime.Now;

            // Get file creation date and time
            byte[] bFileBuffer = new byte[5];
            int iFileCount = bdr.Read(bFileBuffer, 0, 5);
            if (iFileCount == 5)
            {
                // The start time is stored as month, day, year minus 2000, hour, minute. For
                // example, bytes 03 0F 0A 0E 1E give 2010-03-15 14:30. Out-of-range values throw
                // from the DateTime constructor, after the file is closed.
                try
                {
                    dtStartTime = new DateTime((bFileBuffer[2] + 2000), bFileBuffer[0], bFileBuffer[1], bFileBuffer[3], bFileBuffer[4], 0);
                }
                catch (ArgumentOutOfRangeException)
                {
                    bdr.Close();
                    throw;
                }
            }
            else
            {
                bdr.Close();
                return;
            }

            DateTime dtFileTime = dtStartTime;

            // Read and conver each 5 bytes of data into power measurements
            byte[] bLogBuffer = new byte[5];
            // Each record is 5 bytes: 2 for voltage, 2 for current and 1 for power factor. A
            // trailing partial record of fewer than 5 bytes ends the loop.
            while (bdr.Read(bLogBuffer, 0, 5) == 5)
            {

                // Convert to 5 byte long buffers back into 4 byte values for os/CPU conversion

                byte[] bBuffer0 = new byte[] { 0x00, 0x00, bLogBuffer[0], bLogBuffer[1] };
                byte[] bBuffer1 = new byte[] { 0x00, 0x00, bLogBuffer[2], bLogBuffer[3] };
                byte[] bBuffer2 = new byte[] { 0x00, 0x00, 0x00, bLogBuffer[4] };

                // Data is Big-endian; reverse the bytes on Little-endian systems
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(bBuffer0);
                    Array.Reverse(bBuffer1);
                    Array.Reverse(bBuffer2);
                }

                // Worked example: bytes 09 0E 03 E8 5F give 2318/10 = 231.8 V, 1000/1000 = 1.000 A
                // and 95/100 = 0.95, so W = 231.8 × 1.000 × 0.95 = 220.21.
                decimal dVoltage = ((decimal)BitConverter.ToInt32(bBuffer0, 0) / 10);
                decimal dCurrent = ((decimal)BitConverter.ToInt32(bBuffer1, 0) / 1000);
                decimal dPowerFactor = ((decimal)BitConverter.ToInt32(bBuffer2, 0) / 100);

                // Construct a basic Hex. string
                string sHexIn = string.Empty;
                foreach (byte b in bLogBuffer)
                {
                    sHexIn += String.Format("{0:X2}", b);
                }

                // These ranges only decide whether a record can be a marker. A reading outside
                // them that is not a marker is still logged.
                bool bVoltageOK = ((dVoltage > 200) && (dVoltage < 260));
                bool bCurrentOK = ((dCurrent > 0) && (dCurrent < 16));
                bool bPowerFactorOK = ((dPowerFactor > 0.1M) && (dPowerFactor <= 1));

                int iErrCount = 0;

                if (bVoltageOK == false) { iErrCount++; }
                if (bCurrentOK == false) { iErrCount++; }
                if (bPowerFactorOK == false) { iErrCount++; }

                // Found... more new log time?
                if ((iErrCount>0) && (bLogBuffer[0] == 0xE0) && (bLogBuffer[1] == 0XC5) && (bLogBuffer[2] == 0XEA))
                {
                    Console.WriteLine("\tElReader.Data.NewLogTimeFound!");
                    // Stepping back 2 bytes puts the stream right after the 3-byte marker. The
                    // next 5 bytes are then the new session's start time, read in the same layout
                    // as the file's start time.
                    bdr.BaseStream.Position = bdr.BaseStream.Position - 2;
                    byte[] bNewLogDateTime = new byte[5];
                    int iNLDT = bdr.Read(bNewLogDateTime, 0, 5);
                    
                    if (iNLDT == 5)
                    {
                        try
                        {
                            dtStartTime = new DateTime((bNewLogDateTime[2] + 2000), bNewLogDateTime[0], bNewLogDateTime[1], bNewLogDateTime[3], bNewLogDateTime[4], 0);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            bdr.Close();
                            throw;
                        }
                        // Minute numbering restarts, so entries after the marker are stamped from
                        // the new start time.
                        iInsert = 0;
                    }
                    // The marker and its start time are not a reading.
                    continue;
                }

                // End of file data reached...
                if ((iErrCount>0) && (bLogBuffer[0] == 0xFF) && (bLogBuffer[1] == 0xFF) && (bLogBuffer[2] == 0xFF))
                {
                    break;
                }

                // else... voltage data must be where its expected to be...
                LogLine ll = new LogLine(dtStartTime.AddMinutes(iInsert), dVoltage, dCurrent, dPowerFactor, sHexIn, dtFileTime);
                Log.Add(ll);
                iInsert++;
            }

            bdr.Close();

            return;
        }

        /// <summary>
        /// This class will hold and handle the information provided in the EL
        /// INFO power consumption file
        /// </summary>
        public class InfoClass
        {
            /// <summary>
            /// Holds the files raw byte data
            /// </summary>
            private byte[] _bBuffer = new byte[102];

            /// <summary>
            /// InfoClass Constructor
            /// </summary>
            public InfoClass()
            {
            }

            /// <summary>
            /// Instantiate and read a INFO file
            /// </summary>
            /// <param name="fileName">
            /// Information file name
            /// </param>
            public InfoClass(string fileName)
            {
                // The constructor opens the file straight away, so a missing file throws here.
                Read(fileName);
            }

            /// <summary>
            /// Read information file
            /// </summary>
            /// <param name="fileName">
            /// Information file name
            /// </param>
            public void Read(string fileName)
            {
                // Unlike ReadDataFile, this method does not check that the file exists first.
                BinaryReader bdr = new BinaryReader(File.Open(fileName, FileMode.Open));

                byte[] b = new byte[102];
                // If the file is shorter than 102 bytes, the unread bytes stay zero. The
                // properties then read zeros from them.
                bdr.Read(b, 0, 102);

                _bBuffer = b;

                bdr.Close();
            }

            /// <summary>
            /// Total power consumed
            /// </summary>
            public decimal TotalPowerConsumed
            {
                get
                {
                    // The value is a 3-byte big-endian number padded to 4 bytes and scaled by
                    // 1000. For example, 00 30 39 gives 12345, which becomes 12.345.
                    byte[] bArray = new byte[] { 0x00, _bBuffer[5], _bBuffer[6], _bBuffer[7] };
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(bArray);
                    }
                    decimal iR = BitConverter.ToInt32(bArray, 0);
                    return iR / 1000;
                }
            }

            /// <summary>
            /// Total number of minutes recorded
            /// </summary>
            public decimal TotalRecoredTime
            {
                get
                {
                    // This uses the same 3-byte big-endian layout, scaled by 100. For example, 00
                    // 04 B0 gives 1200, which becomes 12.00.
                    byte[] bArray = new byte[] { 0x00, _bBuffer[8], _bBuffer[9], _bBuffer[10] };
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(bArray);
                    }
                    int iR = BitConverter.ToInt32(bArray, 0);
                    return (decimal)iR / 100;
                }
            }

            /// <summary>
            /// Total number of hours with power on
            /// </summary>
            public decimal TotalOnTime
            {
                get
                {
                    // This is another 3-byte big-endian value scaled by 100, stored at bytes 11 to
                    // 13.
                    byte[] bArray = new byte[] { 0x00, _bBuffer[11], _bBuffer[12], _bBuffer[13] };
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(bArray);
                    }
                    int iR = BitConverter.ToInt32(bArray, 0);
                    return (decimal)iR / 100;
                }
            }

            /// <summary>
            /// Unit ID
            /// </summary>
            public int UnitID
            {
                get
                {
                    // The unit number is the single byte at offset 84, giving values from 0 to
                    // 255.
                    byte[] bArray = new byte[]{0x00, 0x00, 0x00, _bBuffer[84]};
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(bArray);
                    }

                    int iR = BitConverter.ToInt32(bArray, 0);
                    return iR;
                }
            }

            /// <summary>
            /// Returns the specified Tariff Rate
            /// </summary>
            public decimal Tariff1
            {
                get
                {
                    // Each byte is written as decimal text and the four pieces are joined. For
                    // example, bytes 0, 1, 4, 5 give "0145", which is 145 and becomes 0.145. Large
                    // bytes make long strings, and "255255255255" exceeds Int32, which makes
                    // Convert.ToInt32 throw OverflowException.
                    string t1 = _bBuffer[85].ToString();
                    string t2 = _bBuffer[86].ToString();
                    string t3 = _bBuffer[87].ToString();
                    string t4 = _bBuffer[88].ToString();
                    string tAll = t1 + t2 + t3 + t4; 

                    int iInt = Convert.ToInt32(tAll);
                    return (decimal)iInt / 1000;
                }
            }

            /// <summary>
            /// Returns the specified Tariff Rate
            /// </summary>
            public decimal Tariff2
            {
                get
                {
                    // This uses the same digit joining as Tariff1, applied to bytes 89 to 92.
                    string t1 = _bBuffer[89].ToString();
                    string t2 = _bBuffer[90].ToString();
                    string t3 = _bBuffer[91].ToString();
                    string t4 = _bBuffer[92].ToString();
                    string tAll = t1 + t2 + t3 + t4;

                    int iInt = Convert.ToInt32(tAll);
                    return (decimal)iInt / 1000;
                }
            }

            /// <summary>
            /// Returns the total power multiplied by tariff 1
            /// </summary>
            public decimal TotalPowerOnTariff1
            {
                get
                {
                    // Both factors are parsed again from the buffer on every get.
                    return TotalPowerConsumed * Tariff1;
                }
            }

            /// <summary>
            /// Returns the total power multiplied by tariff 2
            /// </summary>
            public decimal TotalPowerOnTariff2
            {
                get
                {
                    return TotalPowerConsumed * Tariff2;
                }
            }
        }


        /// <summary>
        /// This is one per-minute reading. VA and W are computed from the stored values each time
        /// they are read, not stored themselves.
        /// </summary>
        public class LogLine
        {
            /// <summary>
            /// Default constructor
            /// </summary>
            public LogLine()
            {
            }

            /// <summary>
            /// Main constructor
            /// </summary>
            public LogLine(DateTime LogTime, decimal Voltage, decimal Current, decimal PowerFactor, string HexString, DateTime FileTime)
            {
                _dtLogTime = LogTime;
                _dVoltage = Voltage;
                _dCurrent = Current;
                _dPowerFactor = PowerFactor;
                _sHexString = HexString;
                _dtFileTime = FileTime;
            }

            private decimal _dVoltage;
            private decimal _dCurrent;
            private decimal _dPowerFactor;
            /// <summary>
            /// These defaults apply only when the parameterless constructor is used.
            /// </summary>
            private DateTime _dtLogTime = System.DateTime.Now;
            private DateTime _dtFileTime = System.DateTime.MinValue;
            private string _sHexString = "";

            /// <summary>
            /// This returns the time value that ReadDataFile passes in for each entry. Per-entry
            /// timing is held in LogTime.
            /// </summary>
            public DateTime FileTime
            {
                get
                {
                    return _dtFileTime;
                }
            }

            public DateTime LogTime
            {
                get
                {
                    return _dtLogTime;
                }
            }

            /// <summary>
            /// This is the raw 5-byte record as 10 uppercase hex characters, such as "090E03E85F".
            /// </summary>
            public string HexDataString
            {
                get
                {
                    return _sHexString;
                }
            }

            public decimal Voltage
            {
                get
                {
                    return _dVoltage;
                }
            }

            
            public decimal Current
            {
                get
                {
                    return _dCurrent;
                }
            }

            public decimal PowerFactor
            {
                get
                {
                    return _dPowerFactor;
                }
            }

            public decimal VA
            {
                get
                {
                    return (Voltage * Current);
                }
            }

            public decimal W
            {
                get
                {
                    return (VA * PowerFactor);
                }
            }
        }
    }
}
