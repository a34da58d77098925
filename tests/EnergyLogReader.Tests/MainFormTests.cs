/*
 * Drives MainForm end to end. It opens an INFO file and the sample DATA file together, checks that
 * the log grid shows three rows and the property grid shows unit ID 7, then fills the connection
 * boxes and checks ExportLog's message. Export appends, so the test compares the table against the
 * count taken just before the export rather than against a fixed number.
 */
using PelveTia.VELReader;
using Xunit;

namespace EnergyLogReader.Tests
{
    /// <summary>
    /// Needs an X display (xvfb-run) and the database energylog that the README's setup prepares.
    /// </summary>
    [Collection("energylog database")]
    public class MainFormTests
    {
        [Fact]
        public void OpenedFilesShowAndExportWritesTheLog()
        {
            // A blank 102-byte INFO buffer with the same five leading bytes as the INFO sample in
            // VELReaderTests, and unit ID 7 at offset 84.
            byte[] info = new byte[102];
            new byte[] { 0x49, 0x4E, 0x46, 0x4F, 0x3A }.CopyTo(info, 0);
            info[84] = 7;

            using (MainForm form = new MainForm())
            {
                // Showing the form gives the grid a binding context, so its rows exist when they
                // are counted.
                form.Show();
                form.OpenFiles(new string[] { VELReaderTests.WriteTempFile(info), VELReaderTests.WriteTempFile(VELReaderTests.DataFile) });

                // The grid is read-only, so no blank entry row is added and the count equals the
                // three log lines.
                Assert.Equal(3, form.LogGrid.Rows.Count);
                Assert.Equal(7, ((VELReader.InfoClass)form.InfoGrid.SelectedObject).UnitID);

                long lBefore = ExportToMysqlTests.Query("SELECT COUNT(*) FROM el_loglines");
                // Port and database keep the exporter's defaults from the constructor, so those
                // defaults must match the test database.
                form.HostnameBox.Text = "localhost";
                form.UsernameBox.Text = "energylog";
                form.PasswordBox.Text = "energylog";
                Assert.Equal("3 log lines written.", form.ExportLog());
                Assert.Equal(lBefore + 3, ExportToMysqlTests.Query("SELECT COUNT(*) FROM el_loglines"));
            }
        }
    }
}
