/*
 * Keeps one process-wide logger in static state: a level threshold and a target that is either a
 * file name or the console marker. Write drops messages above the threshold and picks the target
 * on first use. It then appends each message, opening and closing the file for every call.
 * LogFileImpl forwards the ILogFile calls to the same static setters.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace TelroLix
{
    public class LogFile
    {
        public interface ILogFile
        {
            void setLogFileName(string logFileName);
            void setLogLevel(int logLevel);
        }
        public class LogFileImpl : ILogFile
        {
            public void setLogFileName(string logFileName)
            {
                LogFile.setLogFileName(logFileName);
            }
            public void setLogLevel(int logLevel)
            {
                LogFile.setLogLevel(logLevel);
            }
        }
		public static void setLogFileName(string logFileName)
		{
            _logFileName = logFileName;
		}
        public static void setLogLevel(int logLevel)
        {
            _logLevel = logLevel;
        }
        public static int getLogLevel()
        {
            return _logLevel;
        }
        /// <summary>
        /// At the default of 0 only level 0 or lower is written. After setLogLevel(2), Write(1,
        /// ...) is kept and Write(3, ...) is dropped.
        /// </summary>
        private static int _logLevel = 0;
        private static string _logFileName = null;
        private const string _LOG_CONSOLE = "<console>";

        private static string getLogFileNameFromEXE()
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            if (assembly == null) return _LOG_CONSOLE; // console

            AssemblyName an = assembly.GetName();

            if(an == null)  return _LOG_CONSOLE; // console

            if (string.IsNullOrEmpty(an.Name))  return _LOG_CONSOLE; // console

            string fileName = an.Name;
            fileName += ".log";
            return fileName;
        }

        private static void initLogFile()
        {
            // Runs only while no name is set. The derived name, such as "App.log" for an entry
            // assembly named App, starts fresh by deleting an old file, whereas a name set through
            // setLogFileName is appended to.
            if (_logFileName==null)
            {
                _logFileName = getLogFileNameFromEXE();
                if (String.IsNullOrEmpty(_logFileName))
                    return;
                if(File.Exists(_logFileName))
                    File.Delete(_logFileName);
            }
        }

        public static void Write(int logLevel, string logMessage, bool addEmptyLine = true)
        {
            if (logLevel > _logLevel)
                return;

            try
            {
                initLogFile();
                if (_logFileName == _LOG_CONSOLE)
                {
                    // Newlines are converted to the platform sequence before writing.
                    Console.WriteLine(logMessage.Replace("\n", Environment.NewLine));
                    if (addEmptyLine) Console.WriteLine("");
                    return;
                }
                using (StreamWriter sw = new StreamWriter(_logFileName, true))
                {
                    sw.WriteLine(logMessage.Replace("\n", Environment.NewLine));
                    if (addEmptyLine) sw.WriteLine("");
                }
            }
            catch (Exception e)
            {
                // Write failures, including a null logMessage, are reported only on the console.
                Console.WriteLine(e.Message);
            }
        }

    }
}
