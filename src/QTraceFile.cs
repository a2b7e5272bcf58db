using System;
using System.IO;
using System.Text;
using System.Threading;

namespace LorleFen.Shared.Common
{
    internal class QTraceFile : IQTraceFile
    {
        // One lock for every trace file: they may share one file
        static object fileLock = new object();

		public QTraceFile(QTrace qTrace, string name)
		{
			this.qTrace = qTrace;
			this.name = name;
		}

        ///<summary>
        ///Gets the name of the trace.
        ///</summary>
        public string Name
        {
            get {return name;}
        }

        ///<summary>
        ///Gets or sets the Enabled of the trace.
        ///</summary>
        public bool Enabled
        {
            get {return enabled;}
            set {enabled = value;}
        }

        private void Log(string msg, bool includeThreadInfo)
        {
            // A disabled file is never opened, so nothing is created.
            if (!this.enabled)
            {
                return;
            }

            // Always do the trace in a thread safe way, i.e. let other traces on other threads
            // finish before adding a new trace

            lock(fileLock)
            {
                // Opening per message lets several trace objects append to one path. Append
                // creates a missing file, but a missing directory throws.
                fileStream = File.Open(this.fileName,
                    FileMode.Append,
                    FileAccess.Write);

                using (fileStream)
                {
                    string threadInfo = "";
                    if (includeThreadInfo)
                    {
                        // Thread id, then local time as day/short month name/year and time to
                        // seven fractional digits, each part followed by " | ". The month name
                        // follows the current culture.
                        threadInfo = Thread.CurrentThread.ManagedThreadId.ToString() + " | " + DateTime.Now.ToString("dd/MMM/yyyy HH:mm:ss:fffffff") + " | ";
                    }
                    // GetBytes never writes a byte order mark, so appended lines carry none. The
                    // indent is one space per level: level 3 gives three spaces.
                    byte[] writeText = new UTF8Encoding(true).GetBytes(threadInfo + new string(' ', this.indent) + msg + "\r\n");
                    this.fileStream.Write(writeText, 0, writeText.Length);
                    this.fileStream.Flush();
                    this.fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Indent the trace file.
        /// </summary>
        public void Indent()
        {
            this.indent++;
        }

        /// <summary>
        /// Unindent the trace file.
        /// </summary>
        public void Unindent()
        {
            // Stops at 0, because new string(' ', -1) in Log would throw.
            if (this.indent > 0)
            {
                this.indent--;
            }
        }

        /// <summary>
        /// Reset the indent to 0.
        /// </summary>
        public void ResetIndent()
        {
            this.indent = 0;
        }

        ///<summary>
        ///Gets or sets the Filename of the trace file.
        ///</summary>
        public string FileName
        {
            get {return fileName;}
            set {fileName = value;}
        }

        ///<summary>
        ///Add a message to the trace file.
        ///</summary>
        public void AddMessage(string msg)
        {
            // Thread info is included by default.
            Log(msg, true);
        }

        ///<summary>
        ///Add a message to the trace file, optionally including thread info.
        ///</summary>
        public void AddMessage(string msg, bool includeThreadInfo)
        {
            Log(msg, includeThreadInfo);
        }

		private QTrace qTrace;
		private string name;
		private string fileName = "";
		private bool enabled = false;
        private int indent = 0;
        private FileStream fileStream;
    }
}
