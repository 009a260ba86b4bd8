/*
 * Appends numbered, timestamped lines to one log file, taking the timestamp from the inherited
 * GetDateTime. CreateNewLog closes any open file, resets the counter and opens the path for create
 * or append. Write and RawWrite then add lines under a lock on the instance, flushing after each
 * line. CloseLogFile writes a closing line before it closes the file. CreateNewLogFile chains
 * these calls to move the file into another folder and keep logging there.
 */
using System;
using System.IO;

namespace Qualevex.Utilities {
    //
    // Syslog Class
    //
    // produce the chronological log of all the output for the system.
    //
    public class Syslog : BTDateTime, IDisposable {
        protected FileStream _fptr;
        protected string _logfilename;
        /// <summary>
        /// Counts entries since the last CreateNewLog; it is incremented before use, so the first
        /// entry is numbered 1.
        /// </summary>
        protected uint _msgnum;
        protected int _debug_level;

        ~Syslog() { Dispose(); }

        public void Dispose() { CloseLogFile(); }

        public Syslog(string filename, bool append_logfile) {
            CreateNewLog(filename, append_logfile);
        }

        public Syslog(string filename) : this(filename, false) { }

        public void CloseLogFile() {
            lock (this) {
                if (_fptr != null) {
                    try {
                        string buf = "Log file: " + _logfilename + " closed " + GetDateTime() + "\r\n";
                        // The closing note goes through Write, so it gets a number and timestamp
                        // like any other entry. The finally block still closes the stream.
                        Write(buf);
                    }
                    finally {
                        try {
                            _fptr.Close();
                        }
                        catch { }
                        // With the stream nulled, later calls from Dispose or the finalizer skip
                        // the closing note.
                        _fptr = null;
                    }
                }
            }
        }

        public Syslog CreateNewLog(string filename, bool append_logfile) {
            lock (this) {
                CloseLogFile();
                _msgnum = 0;
                _logfilename = filename;

                // A bare file name has an empty directory part, so no folder is created for it.
                if (LogFileDirPath != "" && !Directory.Exists(LogFileDirPath)) {
                    Directory.CreateDirectory(LogFileDirPath);
                }

                if (append_logfile) {
                    _fptr = new System.IO.FileStream(_logfilename, FileMode.Append, FileAccess.Write);
                    _fptr.Seek(0, SeekOrigin.End);
                }
                else {
                    _fptr = new FileStream(_logfilename, FileMode.Create, FileAccess.Write);
                }
            }
            return this;
        }

        //adds the log entry
        public virtual bool Write(string msg) {
            string outmsg;
            return Write(msg, out outmsg, msg.Length);
        }

        public virtual bool Write(string msg, out string outmsg, int sz) {
            bool ret = false;
            lock (this) {
                try {
                    // outmsg receives the timestamped text without the entry number or line break.
                    outmsg = GetDateTime() + " " + msg;
                    // The third entry, for example, becomes "3 MM/dd/yy HH:mm:ss msg" plus CR LF.
                    // GetDateTime is called again here, so this stamp can differ from the one in
                    // outmsg by a second.
                    string buf = "" + (++_msgnum) + " " + GetDateTime() + " " + msg + "\r\n";
                    // The array is one byte longer than buf, and the write leaves that spare byte
                    // out.
                    byte[] bytes = new byte[buf.Length + 1];
                    BitRoutines.Copy(bytes, 0, buf);
                    _fptr.Write(bytes, 0, bytes.Length - 1);
                    _fptr.Flush();
                    ret = true;
                }
                catch {
                    // Any failure, such as writing after CloseLogFile nulled the stream, empties
                    // outmsg and returns false.
                    outmsg = "";
                }
            }
            return ret;
        }

        /// <summary>
        /// Adds only a line break: no number, no timestamp, and _msgnum is unchanged.
        /// </summary>
        public virtual bool RawWrite(string msg) {
            bool ret = false;
            lock (this) {
                try {
                    msg += "\r\n";
                    byte[] bytes = new byte[msg.Length + 1];
                    BitRoutines.Copy(bytes, 0, msg);
                    _fptr.Write(bytes, 0, bytes.Length - 1);
                    _fptr.Flush();
                    ret = true;
                }
                catch { }
            }
            return ret;
        }

        public virtual void ShowLog(string program) {
            // Quoting keeps a path with spaces as one argument.
            System.Diagnostics.Process.Start(program, "\"" + _logfilename + "\"");
        }

        public virtual void SetDebugLvl(int lvl) {
            lock (this) {
                _debug_level = lvl;
            }
        }

        public string LogFilePath { get { return _logfilename; } }

        public string LogFileDirPath { get { return Path.GetDirectoryName(_logfilename); } }

        public string LogFileName { get { return Path.GetFileName(_logfilename); } }

        /// <summary>
        /// Closes the current log, optionally moves it into strFilePath, then reopens the file at
        /// the new path in append mode. Later entries continue in the moved file, or in the
        /// original one when the move fails.
        /// </summary>
        public Syslog CreateNewLogFile(string strFilePath, bool move_file) {
            lock (this) {
                string logFileName = LogFileName;        //just the filename with no path
                string strWorkFilePath = LogFileDirPath; //the working directory
                // For a log at logs/app.log and strFilePath "archive", the source is logs/app.log
                // and the target is archive/app.log.
                string strMovedFilePath = Path.Combine(strFilePath, logFileName);
                string strSourceFile = Path.Combine(strWorkFilePath, logFileName);

                if (move_file) {
                    // Written before closing, so this note ends up at the end of the file being
                    // moved.
                    Write("MoveFile(\"" + strSourceFile + "\", " + strMovedFilePath + ");");
                }

                //close the log file before moving it
                CloseLogFile();

                //is there an error condition
                bool bError = false;

                if (move_file) {
                    if (!Directory.Exists(strFilePath)) {
                        Directory.CreateDirectory(strFilePath);
                    }
                    try {
                        File.Move(strSourceFile, strMovedFilePath);
                    }
                    catch {
                        // A failed move leaves the file at its source path, and logging resumes
                        // there.
                        bError = true;
                    }
                }

                //create a new log file in the local working directory
                Syslog pNewLogFile = CreateNewLog(bError ? strSourceFile : strMovedFilePath, true);

                if (bError) {
                    // Writes the entry "True" into the reopened source file to record that the
                    // move failed.
                    Write(bError + "");
                }

                return pNewLogFile; //just for compatibilty reasons
            }
        }

        public Syslog CreateNewLogFile(string strFilePath) { return CreateNewLogFile(strFilePath, false); }
    }
}
