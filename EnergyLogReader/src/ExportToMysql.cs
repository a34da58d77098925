/*
 * Copies a list of parsed log lines into rows of a MySQL table. Connection settings sit in private
 * fields that the property setters change only while the shared connection is closed. Export
 * builds the connection string from those fields, opens the connection, confirms that the log
 * table and its view both exist, then inserts one row per line and closes the connection in a
 * finally block. TableCheck and MysqlIsReady only do work once Export has opened the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using PelveTia.VELReader;

namespace EnergyLogReader
{
    class ExportToMysql
    {
        // #### MYSQL STUFFS #####################################
        public string MySqlHostname
        {
            get { return _sMySqlHostname; }
            set
            {
                // If the connection is not closed, for example during an export, the new value is
                // dropped without any error.
                if (_mysqlConnection.State == System.Data.ConnectionState.Closed)
                {
                    _sMySqlHostname = value;
                }
            }
        }
        private string _sMySqlHostname = "db1.domain.com";
        // ####
        public int MySqlPort
        {
            get { return _iMySqlPort; }
            set
            {
                if (_mysqlConnection.State == System.Data.ConnectionState.Closed)
                {
                    _iMySqlPort = value;
                }
            }
        }
        private int _iMySqlPort = 3306;
        // ####
        public string MySqlUsername
        {
            get { return _sMySqlUsername; }
            set
            {
                if (_mysqlConnection.State == System.Data.ConnectionState.Closed)
                {
                    _sMySqlUsername = value;
                }
            }
        }
        private string _sMySqlUsername = "username";

        /// <summary>
        /// The property has only a setter, so the password can be written but never read back.
        /// </summary>
        public string MySqlPassword
        {
            set
            {
                if (_mysqlConnection.State == System.Data.ConnectionState.Closed)
                {
                    _sMySqlPassword = value;
                }
            }
        }
        private string _sMySqlPassword = "password";
        // ####
        public string MysqlDatabase
        {
            get { return _sMySqlDatabase; }
            set
            {
                if (_mysqlConnection.State == System.Data.ConnectionState.Closed)
                {
                    _sMySqlDatabase = value;
                }
            }
        }
        private string _sMySqlDatabase = "energylog";
        // ####
        MySqlConnection _mysqlConnection = new MySqlConnection();
        /// <summary>
        /// Rebuilds the connection string from the current fields on every call. It is applied only
        /// while the connection is closed, so changed settings take effect at the next Open.
        /// </summary>
        private void MySqlPrepare()
        {
            MySqlConnectionStringBuilder myConnString = new MySqlConnectionStringBuilder();
            myConnString.Server = this._sMySqlHostname;
            // The builder's port is unsigned, so a negative port makes Convert.ToUInt32 throw an
            // OverflowException before any connection attempt.
            myConnString.Port = Convert.ToUInt32(this._iMySqlPort);
            myConnString.UserID = this._sMySqlUsername;
            myConnString.Password = this._sMySqlPassword;
            myConnString.Database = this._sMySqlDatabase;

            if (_mysqlConnection.State == System.Data.ConnectionState.Closed)
            {
                _mysqlConnection.ConnectionString = myConnString.ConnectionString;
            }
        }
        private bool MysqlIsReady()
        {
            // Only the Open state counts as ready; every other state reports false.
            return (this._mysqlConnection.State == System.Data.ConnectionState.Open);
        }
        //######################################################
        private string _sLogTable = "el_loglines";
        private string _sLogTableView = "el_loglines_va_w";

        private bool TableCheck()
        {
            // information_schema.tables lists views as well as base tables. The count is 2 only
            // when both names exist in the configured schema; if only the table exists, the count
            // is 1 and the check fails.
            string checkQuery = "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = @schema"
            + " AND table_name IN(@logTable, @logTableView);";

            MySqlCommand checkCmd = new MySqlCommand(checkQuery, this._mysqlConnection);
            checkCmd.Parameters.AddWithValue("@schema", this._sMySqlDatabase);
            checkCmd.Parameters.AddWithValue("@logTable", this._sLogTable);
            checkCmd.Parameters.AddWithValue("@logTableView", this._sLogTableView);

            // On a connection that is not open, the query never runs and the check reports false.
            if (this.MysqlIsReady())
            {
                MySqlDataReader checkReader;
                checkReader = checkCmd.ExecuteReader();
                if (checkReader.Read())
                {
                    if (checkReader.GetInt32(0) == 2)
                    {
                        // We're happy now.
                        checkReader.Close();
                        return true;
                    }
                }
                // The reader is closed on every path because the inserts that follow reuse the
                // same connection, which cannot run commands while a reader is still open.
                checkReader.Close();
            }
            return false;
        }
        //######################################################

        /// <summary>
        /// Writes one row per log line into the log table. Returns the count of rows written, or
        /// -1 when the log table or its view is missing and nothing is written.
        /// </summary>
        public int Export(List<VELReader.LogLine> log)
        {
            MySqlPrepare();
            // Open sits outside the try, so a failed connection throws straight to the caller.
            _mysqlConnection.Open();
            try
            {
                // Returning -1 here still runs the finally block, which closes the connection.
                if (!this.TableCheck()) { return -1; }

                // The table name is joined into the SQL text, while every row value is passed as a
                // parameter.
                string insertQuery = "INSERT INTO " + this._sLogTable
                + " (LogTime, FileTime, Voltage, Current, PowerFactor, HexDataString)"
                + " VALUES (@logTime, @fileTime, @voltage, @current, @powerFactor, @hexDataString);";

                int iRows = 0;
                foreach (VELReader.LogLine ll in log)
                {
                    // Each line gets its own command, and there is no transaction. If a row fails,
                    // earlier rows stay written and the exception propagates. Each insert normally
                    // affects one row, so three lines give 3, and an empty list gives 0.
                    MySqlCommand insertCmd = new MySqlCommand(insertQuery, this._mysqlConnection);
                    insertCmd.Parameters.AddWithValue("@logTime", ll.LogTime);
                    insertCmd.Parameters.AddWithValue("@fileTime", ll.FileTime);
                    insertCmd.Parameters.AddWithValue("@voltage", ll.Voltage);
                    insertCmd.Parameters.AddWithValue("@current", ll.Current);
                    insertCmd.Parameters.AddWithValue("@powerFactor", ll.PowerFactor);
                    insertCmd.Parameters.AddWithValue("@hexDataString", ll.HexDataString);
                    iRows += insertCmd.ExecuteNonQuery();
                }
                return iRows;
            }
            finally
            {
                _mysqlConnection.Close();
            }
        }
        //######################################################

    }
}
