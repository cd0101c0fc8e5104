using System;
using System.IO;

namespace Maintenance
{
    /// <summary>
    /// The program's log, snpr.log beside the running program
    /// </summary>
    public class LogManager
    {
        static readonly LogManager instance = new LogManager();
        readonly object locker = new object();

        public static LogManager Instance
        {
            get { return instance; }
        }

        LogManager()
        {
        }

        /// <summary>
        /// Appends a dated "[TYPE] message" line
        /// </summary>
        public void LogMessage(string type, string message)
        {
            lock (locker)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snpr.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, type, message, Environment.NewLine));
            }
        }
    }
}
