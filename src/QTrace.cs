/*
 * Keeps one process-wide registry of named trace files inside a QSingleton instance; the static
 * members take a single lock and forward to that instance. All trace files share the directory and
 * optional file name set by SetTraceLocation and the flag set through TracingEnabled. A file picks
 * both up when GetTraceFile first creates it, and later changes are pushed to every file already
 * registered.
 */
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

        /// <summary>
        /// Setting pushes the flag to every registered trace file; files created later copy it at
        /// creation.
        /// </summary>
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
            // Captured here, outside the lock, so it names the assembly that called this static
            // method.
            Assembly callingAssembly = Assembly.GetCallingAssembly();

            lock (locker)
            {
                QSingleton<QTrace>.Instance.UpdateTraceFilesPath(callingAssembly, path, traceFileName);
            }
        }
        
        public static IQTraceFile GetTraceFile(string traceName)
        {
            IQTraceFile traceFile;
            lock (locker)
            {
                traceFile = QSingleton<QTrace>.Instance.GetTraceFileByName(Assembly.GetCallingAssembly(), traceName);
            }
            return traceFile;
        }

        /// <summary>
        /// A known name returns its existing file, so every caller using one name shares one
        /// object. A new file first gets a default name from the calling assembly's display name,
        /// then moves to the configured location if one was set.
        /// </summary>
        public IQTraceFile GetTraceFileByName(Assembly callingAssembly, string traceName)
        {
            QTraceFile traceFile;
            if (!traceFiles.TryGetValue(traceName, out traceFile))
            {
                traceFile = new QTraceFile(this, traceName);
                traceFiles.Add(traceName, traceFile);

                SetTraceFileDefaultPath(callingAssembly, traceFile);

                // If the trace file path has already been set up then update this
                // new trace file's location.
                if (this.tracePath != string.Empty)
                {
                    // Reapplies the location to every registered file, this one included. With a
                    // file name configured, all files then point at one file: after
                    // SetTraceLocation(dir, t.log), trace names A and B both write dir\t.log.
                    UpdateTraceFilesPath(callingAssembly, this.tracePath, this.traceFileName);
                }

                traceFile.Enabled = this.tracingEnabled;
            }

            return traceFile;
        }

        private bool GetTracingEnabled()
        {
            return this.tracingEnabled;
        }

        private void SetTracingEnabled(bool value)
        {
            this.tracingEnabled = value;
            foreach (QTraceFile traceFile in this.traceFiles.Values)
            {
                traceFile.Enabled = this.tracingEnabled;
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
                // With no location set, falls back to the running executable's folder, so the
                // default is that folder plus the assembly display name and .log.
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

            foreach (QTraceFile traceFile in traceFiles.Values)
            {
                string shortTraceFileName;
                // An empty name keeps each file's own name and only moves it to the new directory.
                if (traceFileName != "")
                {
                    shortTraceFileName = traceFileName;
                }
                else
                {
                    shortTraceFileName = Path.GetFileName(traceFile.FileName);
                }
                traceFile.FileName = Path.Combine(directory, shortTraceFileName);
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
