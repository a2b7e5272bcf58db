using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;

namespace LorleFen.Shared.Common
{
    public class QTrace
    {
        public QTrace()
        {
            traceFiles = new Dictionary<string, QTraceFile>();
            tracingEnabled = false;
        }

        public static bool TracingEnabled
        {
            get
            {
                lock(locker)
                {
                    return QSingleton<QTrace>.Instance.GetTracingEnabled();
                }
            }

            set
            {
                lock (locker)
                {
                    QSingleton<QTrace>.Instance.SetTracingEnabled(value);
                }
            }
        }

        public static void SetTraceLocation(string path, string traceFileName)
        {
            Assembly callingAssembly = Assembly.GetCallingAssembly();

            lock (locker)
            {
                QSingleton<QTrace>.Instance.UpdateTraceFilesPath(callingAssembly, path, traceFileName);
            }
        }
        
        public static IQTraceFile GetTraceFile(string traceName)
        {
            IQTraceFile syvetoTraceFile;
            lock (locker)
            {
                syvetoTraceFile = QSingleton<QTrace>.Instance.GetTraceFileByName(Assembly.GetCallingAssembly(), traceName);
            }
            return syvetoTraceFile;
        }

        public IQTraceFile GetTraceFileByName(Assembly callingAssembly, string traceName)
        {
            QTraceFile syvetoTraceFile;
            if (!traceFiles.TryGetValue(traceName, out syvetoTraceFile))
            {
                syvetoTraceFile = new QTraceFile(this, traceName);
                traceFiles.Add(traceName, syvetoTraceFile);

                SetTraceFileDefaultPath(callingAssembly, syvetoTraceFile);

                // If the trace file path has already been set up then update this
                // new trace file's location.
                if (this.tracePath != string.Empty)
                {
                    UpdateTraceFilesPath(callingAssembly, this.tracePath, this.traceFileName);
                }

                syvetoTraceFile.Enabled = this.tracingEnabled;
            }

            return syvetoTraceFile;
        }

        private bool GetTracingEnabled()
        {
            return this.tracingEnabled;
        }

        private void SetTracingEnabled(bool value)
        {
            this.tracingEnabled = value;
            foreach (QTraceFile syvetoTraceFile in this.traceFiles.Values)
            {
                syvetoTraceFile.Enabled = this.tracingEnabled;
            }
        }

        private string GetDefaultTracePath(Assembly callingAssembly)
        {
            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }

        private void SetTraceFileDefaultPath(Assembly callingAssembly, QTraceFile traceFile)
        {
            if (callingAssembly == null)
            {
                throw new ArgumentNullException("The callingAssembly parameter must be specified");
            }

            string defaultPath = this.tracePath;
            if (defaultPath == "")
            {
                defaultPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }
            traceFile.FileName = Path.Combine(defaultPath, callingAssembly.FullName + ".log");
        }

        private void UpdateTraceFilesPath(Assembly callingAssembly, string directory, string traceFileName)
        {
            if (directory == null || directory == "")
            {
                directory = GetDefaultTracePath(callingAssembly);
            }

            // Record the trace file path and name for when traces are added in the future.
            this.tracePath = directory;
            this.traceFileName = traceFileName;

            foreach (QTraceFile syvetoTraceFile in traceFiles.Values)
            {
                string shortTraceFileName;
                if (traceFileName != "")
                {
                    shortTraceFileName = traceFileName;
                }
                else
                {
                    shortTraceFileName = Path.GetFileName(syvetoTraceFile.FileName);
                }
                syvetoTraceFile.FileName = Path.Combine(directory, shortTraceFileName);
            }
        }

        // Locker object for supporting lock statements
        private static readonly object locker = new object();
        
        private Dictionary<string, QTraceFile> traceFiles;
        private string tracePath = "";
        private string traceFileName = "";
        private bool tracingEnabled;
    }
}
