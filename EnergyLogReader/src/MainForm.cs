/*
 * Builds a window that loads energy logger files through a VELReader and writes the resulting log
 * to a MySQL database through ExportToMysql. The Open button passes the chosen paths to OpenFiles,
 * which replaces the reader, reads each file into it in order and binds its Log to the grid and
 * its Info to the property grid. The Export button runs ExportLog, which copies the connection
 * boxes into the shared exporter before each export and shows either the row count or the error
 * text.
 */
using System;
using System.Windows.Forms;
using PelveTia.VELReader;

namespace EnergyLogReader
{
    /// <summary>
    /// Opens INFO and DATA files, shows what the reader found and exports its log to MySQL.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// OpenFiles replaces this reader on every open; until then, Export sends the log of this
        /// first reader, which has had no file read into it.
        /// </summary>
        private VELReader _velReader = new VELReader();
        /// <summary>
        /// Kept for the form's lifetime; its starting settings fill the boxes, and ExportLog
        /// overwrites them from the boxes on each export.
        /// </summary>
        private ExportToMysql _exportToMysql = new ExportToMysql();

        /// <summary>
        /// Internal; the tests read these grids and fill these boxes directly.
        /// </summary>
        internal DataGridView LogGrid = new DataGridView();
        internal PropertyGrid InfoGrid = new PropertyGrid();
        internal TextBox HostnameBox = new TextBox();
        internal TextBox PortBox = new TextBox();
        internal TextBox UsernameBox = new TextBox();
        internal TextBox PasswordBox = new TextBox();
        internal TextBox DatabaseBox = new TextBox();

        public MainForm()
        {
            Text = "EnergyLogReader";
            Width = 1000;
            Height = 600;

            FlowLayoutPanel settingsPanel = new FlowLayoutPanel();
            settingsPanel.Dock = DockStyle.Top;
            settingsPanel.AutoSize = true;

            Button openButton = new Button();
            openButton.Text = "Open";
            openButton.Click += OpenButton_Click;
            settingsPanel.Controls.Add(openButton);

            // The boxes start from the exporter's own values, but the password box starts empty
            // and masked, so an empty password is sent unless one is typed.
            HostnameBox.Text = _exportToMysql.MySqlHostname;
            PortBox.Text = _exportToMysql.MySqlPort.ToString();
            UsernameBox.Text = _exportToMysql.MySqlUsername;
            PasswordBox.UseSystemPasswordChar = true;
            DatabaseBox.Text = _exportToMysql.MysqlDatabase;
            AddSetting(settingsPanel, "Host", HostnameBox);
            AddSetting(settingsPanel, "Port", PortBox);
            AddSetting(settingsPanel, "User", UsernameBox);
            AddSetting(settingsPanel, "Password", PasswordBox);
            AddSetting(settingsPanel, "Database", DatabaseBox);

            Button exportButton = new Button();
            exportButton.Text = "Export";
            exportButton.Click += ExportButton_Click;
            settingsPanel.Controls.Add(exportButton);

            LogGrid.Dock = DockStyle.Fill;
            LogGrid.ReadOnly = true;
            InfoGrid.Dock = DockStyle.Right;
            InfoGrid.Width = 300;

            // The fill-docked grid is added first and the top panel last, so WinForms lays out the
            // panel and the right-hand grid before the log grid takes the remaining space; adding
            // them in another order can leave the grid under the panel.
            Controls.Add(LogGrid);
            Controls.Add(InfoGrid);
            Controls.Add(settingsPanel);
        }

        /// <summary>
        /// Adds a label followed by its box, so each setting appears as a pair in the panel's
        /// left-to-right flow.
        /// </summary>
        private static void AddSetting(FlowLayoutPanel panel, string label, TextBox box)
        {
            Label settingLabel = new Label();
            settingLabel.Text = label;
            settingLabel.AutoSize = true;
            settingLabel.Anchor = AnchorStyles.Left;
            panel.Controls.Add(settingLabel);
            panel.Controls.Add(box);
        }

        private void OpenButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openDialog = new OpenFileDialog())
            {
                // Several files can be picked at once, so an INFO file and a DATA file load
                // together into one reader.
                openDialog.Multiselect = true;
                if (openDialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenFiles(openDialog.FileNames);
                }
            }
        }

        /// <summary>
        /// Reads the chosen INFO and DATA files with a new reader and shows its log and info.
        /// </summary>
        internal void OpenFiles(string[] fileNames)
        {
            // A fresh reader per open keeps lines and info from an earlier open out of the new
            // view, while files chosen together still add up in it; the form test loads an INFO
            // and a DATA file together and sees both the unit ID and the three log lines.
            _velReader = new VELReader();
            foreach (string sFile in fileNames)
            {
                _velReader.Read(sFile);
            }
            // The grid binds to the reader's Log list, and the property grid lists the properties
            // of its Info object.
            LogGrid.DataSource = _velReader.Log;
            InfoGrid.SelectedObject = _velReader.Info;
        }

        private void ExportButton_Click(object sender, EventArgs e)
        {
            // The message box title is the form's caption.
            MessageBox.Show(this, ExportLog(), Text);
        }

        /// <summary>
        /// Hands the settings to the export, writes the log and tells the outcome.
        /// </summary>
        internal string ExportLog()
        {
            // Copied on every export, so edits in the boxes take effect at the next click.
            _exportToMysql.MySqlHostname = HostnameBox.Text;
            // PortBox must hold a whole number; otherwise Convert.ToInt32 throws and no export
            // runs.
            _exportToMysql.MySqlPort = Convert.ToInt32(PortBox.Text);
            _exportToMysql.MySqlUsername = UsernameBox.Text;
            _exportToMysql.MySqlPassword = PasswordBox.Text;
            _exportToMysql.MysqlDatabase = DatabaseBox.Text;

            // A negative count, -1 in the test against information_schema, means the target
            // database lacks the table or view; otherwise it is the number of lines written, for
            // example 3 for the sample DATA file.
            int iRows = _exportToMysql.Export(_velReader.Log);
            if (iRows < 0)
            {
                return "The log table or its view is missing in the database.";
            }
            return iRows + " log lines written.";
        }
    }
}
