/*
 * Logger handed to the DRM library that writes each message either to a shared daily file in the
 * temp folder or to System.Diagnostics.Trace. Every level method adds a level prefix and funnels
 * into Log. The exception overloads append the exception text on a new line, and the Format
 * overloads run string.Format first. The file path and the created flag are static, so all
 * instances in a process share one file and one first-write check.
 */
using System;
using System.Globalization;
using System.IO;
using Oblerio.DRM.Contract.Logging;

namespace SydaRio.Drm
{
    internal class DrmLogger : ILogger
    {
        /// <summary>
        /// Static, so the stale-file check and header run once per process, not once per instance.
        /// </summary>
        private static bool _logCreated = false;
        private static readonly string _logFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SydaRio.DRM.log");

        public void Debug(string message)
        {
            Log("DEBUG: " + message);
        }

        public void Debug(string message, Exception exception)
        {
            // The exception is appended through its ToString, so the type, message and stack trace
            // all land in the log.
            this.Debug(message + Environment.NewLine + exception);
        }

        public void DebugFormat(string message, params object[] args)
        {
            // string.Format uses the current culture, so numbers and dates in args follow the
            // user's locale.
            this.Debug(string.Format(message, args));
        }

        public void Info(string message)
        {
            Log("INFO: " + message);
        }

        public void Info(string message, Exception exception)
        {
            this.Info(message + Environment.NewLine + exception);
        }

        public void InfoFormat(string message, params object[] args)
        {
            this.Info(string.Format(message, args));
        }

        public void Warn(string message)
        {
            Log("WARN: " + message);
        }

        public void Warn(string message, Exception exception)
        {
            this.Warn(message + Environment.NewLine + exception);
        }

        public void WarnFormat(string message, params object[] args)
        {
            this.Warn(string.Format(message, args));
        }

        public void Error(string message)
        {
            Log("ERROR: " + message);
        }

        public void Error(string message, Exception exception)
        {
            this.Error(message + Environment.NewLine + exception);
        }

        public void ErrorFormat(string message, params object[] args)
        {
            this.Error(string.Format(message, args));
        }

        public void Fatal(string message)
        {
            Log("FATAL: " + message);
        }

        public void Fatal(string message, Exception exception)
        {
            this.Fatal(message + Environment.NewLine + exception);
        }

        public void FatalFormat(string message, params object[] args)
        {
            this.Fatal(string.Format(message, args));
        }

        public void Trace(string message)
        {
            // Trace is the only level whose flag is checked here; the constructor sets that flag
            // to true.
            if (this.IsTraceEnabled)
                Log("TRACE: " + message);
        }

        public void Trace(string message, Exception exception)
        {
            this.Trace(message + Environment.NewLine + exception);
        }

        public void TraceFormat(string message, params object[] args)
        {
            this.Trace(string.Format(message, args));
        }

        private void Log(string message)
        {
            // The choice is fixed by the constructor argument and cannot change afterwards because
            // the setter is private.
            if (IsLogFileEnabled)
                LogToFile(message);
            else
                System.Diagnostics.Trace.WriteLine(message);
        }

        public bool IsDebugEnabled { get; private set; }
        public bool IsInfoEnabled { get; private set; }
        public bool IsWarnEnabled { get; private set; }
        public bool IsErrorEnabled { get; private set; }
        public bool IsFatalEnabled { get; private set; }
        public bool IsTraceEnabled { get; private set; }

        public DrmLogger(bool logToFile)
        {
            this.IsLogFileEnabled = logToFile;
            // Every level flag starts as true, and the private setters keep them that way for the
            // logger's lifetime.
            IsErrorEnabled = IsFatalEnabled = IsWarnEnabled = IsInfoEnabled = IsTraceEnabled = IsDebugEnabled = true;
        }

        public bool IsLogFileEnabled { get; private set; }

        private void LogToFile(string text)
        {
            // The static readonly path string serves as the lock object, so writes from different
            // threads and instances go one at a time.
            lock (_logFilePath)
            {
                try
                {
                    // On the first write in this process, a file last written before today is
                    // deleted. For example, a file last written yesterday gives 1 day and is
                    // deleted, while one written earlier today gives 0 and is appended to.
                    if (!_logCreated)
                    {
                        if (File.Exists(_logFilePath))
                        {
                            if ((DateTime.Today - File.GetLastWriteTime(_logFilePath).Date).TotalDays > 0)
                                File.Delete(_logFilePath);
                        }
                        // Writes a header line with the full local date and time to mark the start
                        // of this process's log.
                        using (StreamWriter w = File.AppendText(_logFilePath))
                            w.WriteLine("DRM log created {0}.", DateTime.Now);
                        _logCreated = true;
                    }

                    // The file is reopened for each line, and any I/O failure is swallowed by the
                    // empty catch, so logging never throws from here.
                    using (StreamWriter w = File.AppendText(_logFilePath))
                        w.WriteLine("[{0}] {1}", DateTime.Now.ToString("HH:mm:ss", DateTimeFormatInfo.InvariantInfo), text);
                }
                catch
                {
                }

            }
        }
    }
}
