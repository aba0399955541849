using System;
using System.IO;

namespace LyncCommunicateLib
{
    internal enum LogLevel
    {
        Info,
        Error
    }

    /// <summary>
    /// Appends one line a call to LyncCommunicateLib.log in the application's base directory.
    /// Calls come from the SDK's callback threads and from the finalizer, so the writes are
    /// serialised and the file is opened and closed again on every call.
    /// </summary>
    internal class Logger
    {
        #region Constants
        private const string LogFileName = "LyncCommunicateLib.log";
        #endregion

        #region Fields

        private static readonly Logger instance = new Logger();

        private readonly object writeLock = new object();
        private readonly string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LogFileName);

        public static Logger Instance
        {
            get
            {
                return instance;
            }
        }

        #endregion

        #region Public Function

        public void Log(LogLevel level, string className, string methodName, string format, params object[] args)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}: {4}{5}",
                DateTime.Now, level, className, methodName, string.Format(format, args), Environment.NewLine);

            lock (writeLock)
            {
                File.AppendAllText(logFilePath, line);
            }
        }

        #endregion
    }
}
