using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using System;

namespace Qualevex.Utilities {
    /// <summary>
    /// Loads logs and/or creates a new log. Log tables are retrieved via the DataSet property.
    /// </summary>
    public class LogData {

        private string _logFolder; //the folder the logs will be placed in.
        private string _tableID; //a specific table
        /// <summary>
        /// Last line number issued per table; ParseMsg increments it once per message.
        /// </summary>
        private Dictionary<string, int> _indexes = new Dictionary<string, int>(); //the indexes for each table

        //the data for the logs. This is the only useful output of this class.
        private DataSet _logs = new DataSet();

        /// <summary>
        /// Access the DataSet. The dataset holds the log in a table named after the log file
        /// (the file name without its extension).
        /// </summary>
        public DataSet DataSet {
            get {
                return _logs;
            }
        }

        /// <summary>
        /// Makes a new LogData object with a path to the file(s)
        /// </summary>
        public LogData(string logPath) {
            // The table is named after the file without its extension, while SaveLogs always
            // writes <folder>/<name>.bin. So logs/run.xml is loaded from, but logs/run.bin is
            // written.
            _tableID = System.IO.Path.GetFileNameWithoutExtension(logPath);
            _logFolder = System.IO.Path.GetDirectoryName(logPath);
            // Affects only binary serialization of the DataSet, not the XML files this class
            // writes.
            _logs.RemotingFormat = System.Data.SerializationFormat.Binary;
            // LoadFile takes the table name from the schema stored in the file. Every other member
            // looks the table up by _tableID, so the two must match.
            if (System.IO.File.Exists(logPath))
                LoadFile(logPath);
            // A missing file, or one that could not be loaded under this name, starts an empty
            // table.
            if (!_logs.Tables.Contains(_tableID)) {
                DataTable table = CreateTable(_tableID);
                _logs.Tables.Add(table);
                _indexes[table.TableName] = 0;
            }
            _logs.DataSetName = "LogDataSet";
        }

        /// <summary>
        /// Saves the log table to its file in the log folder.
        /// </summary>
        public void SaveLogs() {
            // The file holds XML with its schema, which LoadFile reads back.
            string path = _logFolder + "/" + _tableID + ".bin";
            WriteFile(path);
        }

        public void SaveTodaysLog() {
            WriteOp(_logs.Tables[_tableID]);
        }

        #region msg log stuff

        public int GetNumberOfRecords(string date) {
            int ret = 0;
            if (_logs.Tables.Contains(_tableID)) {
                // Counts rows in the single table; gives 0 when the table is absent.
                ret = _logs.Tables[_tableID].Rows.Count;
            }

            return ret;
        }

        public void PruneTail(int max) {
            // The cut-off row is chosen by position but applied by line value, so this relies on
            // line numbers rising with row order.
            int tableLength = _logs.Tables[_tableID].Rows.Count;
            int toRemove = tableLength - max;

            if (toRemove > 0) {
                DataRow firstRemove = _logs.Tables[_tableID].Rows[toRemove - 1];
                DataRow[] rows = _logs.Tables[_tableID].Select("line <= " + firstRemove["line"].ToString());

                foreach (DataRow row in rows) {
                    row.Delete();
                }
            }
        }

        public void FlushAll() {
            try {
                _logs.Tables[_tableID].Rows.Clear();
            }
            catch { }
        }
        /// <summary>
        /// Returns a threadsafe copy of the rows representing the logged messages for
        /// the day.
        /// </summary>
        public DataRow[] SnapShot() {
            // The array is new, but its DataRow objects are the same ones held in the table.
            DataRow[] rows = (DataRow[])_logs.Tables[_tableID].Select().Clone();
            return rows;
        }


        private void WriteOp(object o) {
            DataTable table = (DataTable)o;
            WriteToFile(table);
        }

        /// <summary>
        /// Returns the specific log message in raw form.
        /// </summary>
        public string GetLogMsg(string date, int num) {
            // A single space is returned when the table or the line is not found.
            string ret = " ";
            if (_logs.Tables.Contains(_tableID)) {
                DataRow[] msgs = _logs.Tables[_tableID].Select("line = " + num.ToString());
                if (msgs.Length > 0) {
                    DataRow dr = msgs[0];
                    // Built as time, source, then ": " and the message body.
                    ret = dr[1].ToString() + " " + dr[2] + ": " + dr[4].ToString();
                }
            }
            return ret;
        }

        #region helpers

        public event NewLogMsgEventHandler NewLogMsgEvent;
        /// <summary>
        /// Fires off the process event.
        /// </summary>
        protected virtual void OnNewLogMsgEvent() {
            if (NewLogMsgEvent != null) {
                NewLogMsgEvent(this);
            }
        }

        /// <summary>
        /// Parse the string for an expected patern. Expected like this: month/day/year HH:MM:SS message
        /// similar to the log entry format in Syslog. The report number, if in the string, is ignored.
        /// </summary>
        private DataRow ParseMsg(string msg) {
            DataRow row = null;
            try {
                // The number is bumped before parsing, and the fallback row reuses the bumped
                // value, so each message takes exactly one new number.
                _indexes[_tableID]++;
                row = _logs.Tables[_tableID].NewRow();
                row[0] = _indexes[_tableID].ToString();
                // Finds the first digits/digits/digits digits:digits:digits run, so a leading
                // Syslog message number is skipped.
                string regex = "(\\d+)/(\\d+)/(\\d+) (\\d+):(\\d+):(\\d+)";
                Match m = Regex.Match(msg, regex);

                if (!m.Success) { //throw this away and go on with a spoofed one.
                    throw new Exception();
                }

                // The time column is typed DateTime, so the matched text must parse month first in
                // the table's invariant culture. Otherwise the fallback row is used.
                row[1] = m.Value; //set the time

                // The first '<' after the time up to the next '>'.
                regex = "<[^>]*>"; //expecting the source to be in angle brackets after the time
                Match source = new Regex(regex).Match(msg, m.Index + m.Length);

                if (!source.Success) {
                    throw new Exception();
                }

                row[2] = source.Value; //set the source

                //strip the number and stuff
                string body = msg.Substring(source.Index + 1 + source.Length);

                //set the error flag if the message was an error
                row[3] = body.ToLower().Contains("error");

                row[4] = body.TrimStart(' '); //set the msg
            }
            catch {
                row = _logs.Tables[_tableID].NewRow();
                int line;
                _indexes.TryGetValue(_tableID, out line);
                row[0] = line; //keep the line number set
                // The fallback keeps the current time and flags the row as an error; its source is
                // left unset.
                row[1] = System.DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture); //give it the current date
                row[3] = true; //it's an error
                row[4] = "MALFORMED LOG MSG : " + msg; //static msg noting it's malformed
            }
            return row;
        }

        #endregion

        private static string TimeFormat {
            get {
                // Used for fallback rows and for LogMsg serialization, so serialized times keep
                // whole seconds only.
                return "MM/dd/yyyy HH:mm:ss"; //the time format for the logs.
            }
        }

        [Serializable]
        public class LogMsg : ISerializable {
            public DateTime _time;
            public string _component;
            public string _msg;
            public bool _error;
            public int _line;

            public LogMsg() {
                _time = System.DateTime.Now;
                _component = null;
                _msg = null;
                _error = false;
                _line = 0;
            }

            public LogMsg(SerializationInfo info, StreamingContext ctxt) {
                _line = (int)info.GetValue("line", typeof(int));
                string strDate = (string)info.GetValue("date", typeof(string));
                _time = DateTime.ParseExact(strDate, TimeFormat, CultureInfo.InvariantCulture);
                _msg = (string)info.GetValue("msg", typeof(string));
                _error = (bool)info.GetValue("error", typeof(bool));
                _component = (string)info.GetValue("component", typeof(string));
            }

            public LogMsg(DataRow row) {
                // Column positions follow CreateTable: line, time, source, error, message.
                _line = (int)row[0];
                _time = (DateTime)row[1];
                _component = (string)row[2];
                _error = (bool)row[3];
                _msg = (string)row[4];
            }

            public void GetObjectData(SerializationInfo info, StreamingContext ctxt) {
                info.AddValue("line", _line);
                info.AddValue("msg", _msg);
                info.AddValue("component", _component);
                info.AddValue("error", _error);
                info.AddValue("date", _time.ToString(TimeFormat, CultureInfo.InvariantCulture));
            }
        }

        public delegate void NewLogMsgEventHandler(object sender);

        #endregion


        private void WriteFile(string path) {
            string filenameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(path);
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(path))) {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            }
            System.IO.Stream output = System.IO.File.Open(path, System.IO.FileMode.Create);
            try {
                // The table is looked up by the file name without its extension; write errors
                // reach the caller once the file is closed.
                DataTable table = _logs.Tables[filenameWithoutExt];
                table.WriteXml(output, XmlWriteMode.WriteSchema);
            }
            finally {
                output.Close();
            }
        }

        private void WriteToFile(DataTable dt) {
            string filename = dt.TableName + ".bin";
            if (!System.IO.Directory.Exists(_logFolder)) {
                System.IO.Directory.CreateDirectory(_logFolder);
            }
            string path = _logFolder + "/" + filename;
            System.IO.Stream output = System.IO.File.Open(path, System.IO.FileMode.Create);
            try {
                dt.WriteXml(output, XmlWriteMode.WriteSchema);
            }
            finally {
                output.Close();
            }
        }

        private void LoadFile(string path) {
            try {
                System.IO.Stream input = System.IO.File.Open(path, System.IO.FileMode.Open);
                XmlReaderSettings settings = new XmlReaderSettings();
                // With DTDs prohibited and no resolver, the file cannot pull in external entities.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                // The reader closes the file, also when reading fails.
                settings.CloseInput = true;
                DataTable table = new DataTable();
                using (XmlReader reader = XmlReader.Create(input, settings)) {
                    table.ReadXml(reader);
                }

                _logs.Tables.Add(table);
                //update the index variable to size of the table
                object maxLine = table.Compute("max(line)", "");
                // The unboxing cast needs an int column, which the schema saved with WriteSchema
                // preserves.
                int idx = maxLine is DBNull ? 0 : (int)maxLine;
                _indexes[table.TableName] = idx;
                input.Close();
            }
            catch { }
        }

        private DataTable CreateTable(string name) {
            DataTable table = new DataTable();
            table.TableName = name;
            // Times are read month first, as Syslog writes them, whatever the current culture.
            table.Locale = CultureInfo.InvariantCulture;
            DataColumnCollection cols = table.Columns;

            cols.AddRange(new DataColumn[]{new DataColumn(), new DataColumn(),
		   new DataColumn(),new DataColumn(), new DataColumn()});

            table.Columns[0].ColumnName = "line"; //the log num
            table.Columns[0].DataType = typeof(int);
            table.Columns[1].ColumnName = "time"; //the date
            table.Columns[1].DataType = typeof(DateTime);
            table.Columns[2].ColumnName = "source"; //the source
            table.Columns[2].DataType = typeof(string);
            table.Columns[3].ColumnName = "error"; //error or not
            table.Columns[3].DataType = typeof(bool);
            table.Columns[4].ColumnName = "message"; //the message
            table.Columns[4].DataType = typeof(string);

            // With line as the key, Rows.Add throws ConstraintException for a repeated line
            // number.
            table.PrimaryKey = new DataColumn[]{table.Columns[0]}; //the primary key

            return table;
        }

        #region logmsg stuff

        /// <summary>
        /// Adds a log message to the specific table. 
        /// </summary>
        public void AddLogMsg(string val) {
            // Parsing, and the counter bump, happen even when the table is missing; the row is
            // then dropped.
            DataRow row = ParseMsg(val);
            if (_logs.Tables.Contains(_tableID)) {
                _logs.Tables[_tableID].Rows.Add(row);
                // Raised once per added message, on the caller's thread.
                OnNewLogMsgEvent();
            }
        }

        #endregion

    }
}
