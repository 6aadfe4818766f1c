/*
 * Routes all the service's logging through one shared log4net logger, with static methods that
 * forward each call and its level unchanged. The Format methods hand the format and arguments to
 * log4net, which formats them only when that level is enabled.
 */
using System;
using log4net;

namespace ClassicService
{
	/// <summary>
	/// The service's log: log4net's ILog, configured in the service's app.config.
	/// </summary>
	public static class SOSLogger
	{
		/// <summary>
		/// Every message is logged under the logger named for Server, whichever class calls, so
		/// app.config levels set for that name apply to them all.
		/// </summary>
		private static readonly ILog _log = LogManager.GetLogger(typeof(Server));

		/// <summary>
		/// Callers can check these before building an expensive message.
		/// </summary>
		public static bool IsDebugEnabled { get { return _log.IsDebugEnabled; } }
		public static bool IsInfoEnabled { get { return _log.IsInfoEnabled; } }
		public static bool IsWarnEnabled { get { return _log.IsWarnEnabled; } }
		public static bool IsErrorEnabled { get { return _log.IsErrorEnabled; } }
		public static bool IsFatalEnabled { get { return _log.IsFatalEnabled; } }

		public static void Debug(object message) { _log.Debug(message); }
		public static void DebugFormat(string format, params object[] args) { _log.DebugFormat(format, args); }
		public static void InfoFormat(string format, params object[] args) { _log.InfoFormat(format, args); }
		public static void WarnFormat(string format, params object[] args) { _log.WarnFormat(format, args); }
		public static void Error(object message) { _log.Error(message); }
		public static void ErrorFormat(string format, params object[] args) { _log.ErrorFormat(format, args); }
		public static void Fatal(object message) { _log.Fatal(message); }
		public static void FatalFormat(string format, params object[] args) { _log.FatalFormat(format, args); }
	}
}
