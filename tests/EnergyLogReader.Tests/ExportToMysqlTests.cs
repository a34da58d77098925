/*
 * Checks ExportToMysql against a local MySQL database. One test clears the log table, exports the
 * three records of the shared sample DATA file and compares every row of the el_loglines_va_w view
 * with the reader's log, including the VA and W columns. The other test points the export at a
 * database without those objects and checks that it returns -1 and leaves the table's row count
 * unchanged. The shared collection stops these tests from running in parallel with MainFormTests,
 * which counts rows in the same table.
 */
using MySql.Data.MySqlClient;
using PelveTia.VELReader;
using Xunit;

namespace EnergyLogReader.Tests
{
    /// <summary>
    /// Runs against the database energylog that the README's setup prepares on this machine.
    /// </summary>
    [Collection("energylog database")]
    public class ExportToMysqlTests
    {
        /// <summary>
        /// Query and the view check use this string; it names the same server, database and account
        /// that NewExport hands the exporter.
        /// </summary>
        internal const string ConnectionString = "Server=localhost;User ID=energylog;Password=energylog;Database=energylog";

        /// <summary>
        /// Opens a connection per call and converts the first column of the first row to a long, so
        /// it works for COUNT(*) and also for DELETE, whose null scalar converts to 0.
        /// </summary>
        internal static long Query(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                return System.Convert.ToInt64(new MySqlCommand(sql, connection).ExecuteScalar());
            }
        }

        /// <summary>
        /// Builds an exporter for the local server with the test account; only the database name
        /// varies, and the port stays at the exporter's default.
        /// </summary>
        private static ExportToMysql NewExport(string database)
        {
            ExportToMysql export = new ExportToMysql();
            export.MySqlHostname = "localhost";
            export.MySqlUsername = "energylog";
            export.MySqlPassword = "energylog";
            export.MysqlDatabase = database;
            return export;
        }

        [Fact]
        public void ExportWritesTheLogLinesAndTheViewShowsVAAndW()
        {
            // Empties the table first, so the view returns exactly the three exported rows; the
            // final Read check depends on this.
            Query("DELETE FROM el_loglines");
            VELReader reader = new VELReader();
            reader.Read(VELReaderTests.WriteTempFile(VELReaderTests.DataFile));

            Assert.Equal(3, NewExport("energylog").Export(reader.Log));

            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                // Sorting by LogTime gives the reader's order: 14:30, 14:31, then 08:00 on the
                // next day.
                MySqlDataReader rows = new MySqlCommand("SELECT * FROM el_loglines_va_w ORDER BY LogTime", connection).ExecuteReader();
                foreach (VELReader.LogLine ll in reader.Log)
                {
                    Assert.True(rows.Read());
                    Assert.Equal(ll.LogTime, rows.GetDateTime("LogTime"));
                    Assert.Equal(ll.FileTime, rows.GetDateTime("FileTime"));
                    Assert.Equal(ll.Voltage, rows.GetDecimal("Voltage"));
                    Assert.Equal(ll.Current, rows.GetDecimal("Current"));
                    Assert.Equal(ll.PowerFactor, rows.GetDecimal("PowerFactor"));
                    Assert.Equal(ll.HexDataString, rows.GetString("HexDataString"));
                    Assert.Equal(ll.VA, rows.GetDecimal("VA"));
                    Assert.Equal(ll.W, rows.GetDecimal("W"));
                }
                // No extra rows: the record after the end marker was neither read nor exported.
                Assert.False(rows.Read());
            }
        }

        [Fact]
        public void ExportWritesNothingWhenTheTableAndViewAreMissing()
        {
            VELReader reader = new VELReader();
            reader.Read(VELReaderTests.WriteTempFile(VELReaderTests.DataFile));
            long lBefore = Query("SELECT COUNT(*) FROM el_loglines");

            // information_schema has no el_loglines table or view, so Export returns -1 and writes
            // no rows anywhere.
            Assert.Equal(-1, NewExport("information_schema").Export(reader.Log));
            Assert.Equal(lBefore, Query("SELECT COUNT(*) FROM el_loglines"));
        }
    }
}
