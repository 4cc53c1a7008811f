using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Library
{
    /// <summary>
    /// Reads the program's name=value arguments and appends its entries to a log file.
    /// </summary>
    public class G
    {
        private string application;
        private string logFile;

        /// <summary>
        /// The log is path + logFile, and path already ends with a separator.
        /// </summary>
        public G(string application, string logFile, string path)
        {
            this.application = application;
            this.logFile = path + logFile;
        }

        /// <summary>
        /// Returns the folder that holds the running program.
        /// </summary>
        static public string getExecutablePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// parameters has a row per parameter: name, "o" (optional) or "m" (mandatory), default
        /// value and description. Each argument is name=value. Returns each parameter that is
        /// given, and an optional one that is not given with its default when that is not empty.
        /// A missing mandatory parameter is left out for the caller to report.
        /// </summary>
        static public Dictionary<string, string> getParameters(string[] args, string[,] parameters)
        {
            Dictionary<string, string> given = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                int i = arg.IndexOf('=');
                if (i > 0)
                    given[arg.Substring(0, i)] = arg.Substring(i + 1);
            }
            Dictionary<string, string> result = new Dictionary<string, string>();
            for (int row = 0; row < parameters.GetLength(0); row++)
            {
                string name = parameters[row, 0];
                string value;
                if (given.TryGetValue(name, out value))
                    result[name] = value;
                else if ((parameters[row, 1] == "o") && (parameters[row, 2] != ""))
                    result[name] = parameters[row, 2];
            }
            return result;
        }

        /// <summary>
        /// Starts a run's entry: the application, the date and time and text, then each parameter.
        /// </summary>
        public void write_header(string text, Dictionary<string, string> parameters)
        {
            string header = application + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine;
            foreach (KeyValuePair<string, string> parameter in parameters)
                header += parameter.Key + "=" + parameter.Value + Environment.NewLine;
            File.AppendAllText(logFile, header);
        }

        /// <summary>
        /// Appends one line with the date and time.
        /// </summary>
        public void WriteLog(string message)
        {
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
