using System;

namespace ClassicService
{
	/// <summary>
	/// Settings fixed when the service is built.
	/// </summary>
	public class BuildSettings
	{
		/// <summary>
		/// A standard build has no secure listener.
		/// </summary>
		public const bool BuildStandard = false;
		/// <summary>
		/// An evaluation build accepts only keys that expire.
		/// </summary>
		public const bool EvalOnly = false;
		/// <summary>
		/// Protocol versions that Login accepts, by their major digit; the second is sent in the challenge.
		/// </summary>
		public static readonly string[] ProtocolVersion = { "4.2", "5.0" };
		/// <summary>
		/// Milliseconds a connection may stay idle; 0 keeps it open (server.idleconnections).
		/// </summary>
		public static int IdleMillis = 0;
		public const string BuildString = "ClassicService Server";
		public const string EditionString = "Professional Edition";
	}
}
