using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ClassicService
{
	/// <summary>
	/// Provides an interface to the services logging.
	/// </summary>
	public class Log
	{
        /// <summary>
        /// Change the type of the logging output.  2 for file logging, any other value clears the trace listeners.
        /// </summary>
        /// <param name="bOverWrite">Set to true to overwrite the file and false to append.</param>
        /// <param name="type">2 = file logging, any other value = no listeners.</param>
        /// <returns>False if the log file could not be set up.</returns>
        public static bool SetType(bool bOverWrite, int type)
        {
            try
            {
                _LogType = type;
                if (_LogType == 2) //file logging
                {
                    FileInfo file = new FileInfo(System.IO.Path.Combine(Server.ExePath, _LogFileName));

                    // Only an existing file is deleted; without overwrite the writer below appends
                    // to whatever is there.
                    if (bOverWrite && System.IO.File.Exists(file.FullName))
                    {
                        // A directory named like the log file cannot be replaced, so setup reports
                        // failure rather than deleting it.
                        if ((file.Attributes & System.IO.FileAttributes.Directory) != 0) //is it a directory
                            return false;

                        file.Delete();

                        foreach (TraceListener l in Trace.Listeners)
                        {
                            if (l.Name == "SOSLog")
                            {
                                TextWriterTraceListener t = (TextWriterTraceListener)l;
                                break;
                            }
                        }
                    }

                    // Creates the folder if absent so AppendText does not throw on a missing
                    // directory.
                    file.Directory.Create();
                    _FileWriter = file.AppendText();
                    TextWriterTraceListener l2 = new TextWriterTraceListener(_FileWriter);
                    // Each call with type 2 adds another listener, so repeated calls write every
                    // message once per listener.
                    Trace.Listeners.Add(l2);
                }
                else
                {
                    // Clears every trace listener, including any configured in app.config, so
                    // nothing is written afterwards.
                    Trace.Listeners.Clear();
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Trace.WriteLine("Error in Log.SetType(): " + ex.Message);
                return false;
            }

        }

        public static string LoggingStatusString()
        {
            StringBuilder sbRetval = new StringBuilder();
            sbRetval.Append(String.Format("General logging level is {0}.\t", _generalSwitch.Level));
            sbRetval.Append(String.Format("Method logging is {0}.", (_methodSwitch.Enabled ? "Enabled" : "Disabled")));
            return sbRetval.ToString();
        }

        /// <summary>
        /// Log entry/exit point to methods and enabled via "Method" switch in app.config
        /// </summary>
        public static void MethodMessage(String strMethodMsg, params object[] args)
        {
            if (_methodSwitch.Enabled)
            {
                Message(strMethodMsg, args);
            }
        }
        
        /// <summary>
        /// Log an error with varying levels dependent application configuration setting
        /// </summary>
        /// <param name="level">Levels of logging</param>
        /// <param name="format">Message format</param>
        /// <param name="args">Message arguments</param>
        public static void Message(TraceLevel level, String format, params object[] args)
        {
            // TraceLevel runs Off=0 to Verbose=4, so a Warning message (2) is written when the
            // switch is Warning, Info or Verbose.
            if (level <= _generalSwitch.Level)
            {
                Message(format, args);
            }
        }

		/// <summary>
		/// Write a message to the output log.
		/// </summary>
		/// <param name="format">The String format of the message.</param>
		/// <param name="args">The object list.</param>
		public static void Message(String format, params object[] args)
		{
			// The file name string is a single static object, so it serves as a process-wide lock
			// that keeps lines from interleaving.
			lock(_LogFileName)
			{
				// A format string with braces but no args throws FormatException here.
				string sOut = string.Format("{0} - {1}", DateTime.Now, string.Format(format, args));

				Trace.WriteLine(sOut);
                // Flushing each message keeps the file current if the service stops without
                // calling Stop.
                Trace.Flush();
			}
		}

        public static bool CanLogThisLevel(TraceLevel level)
        {
            return (level <= _generalSwitch.Level);
        }

        public static bool CanLogMethodMessage()
        {
            return _methodSwitch.Enabled;
        }

        /// <summary>
        /// Stop the log by closing and flushing the streams.
        /// </summary>
		public static void Stop()
		{
			try
			{
                Trace.Flush();
                if (_FileWriter != null)
                {
                    _FileWriter.Close();
                }
			}
			catch {} //quietyl ignore all exceptions
		}
        //
        // Hierarchy: app.config file provides switch's initial values and "Switch" provides run-time levels
        //
        static TraceSwitch _generalSwitch = new TraceSwitch("General", "Entire Application");
        static BooleanSwitch _methodSwitch = new BooleanSwitch("Method", "Log enter and exit methods.");

        /// <summary>
        /// Starts as 1, meaning no file logging until SetType is called with 2.
        /// </summary>
        private static int _LogType = 1;
        private static string _LogFileName = "log.txt";
        private static StreamWriter _FileWriter=null;
	}
}
