/*
 * Severity levels where a smaller value is more severe. The last four names are aliases of Error,
 * Info and Verbose.
 */
namespace DCut.Api
{
	public enum LogLevel
	{
		Off     = 0,
		Error   = 1,
		Warning = 2,
		Info    = 3,
		Verbose = 4,
		Critical = Error,
		Information = Info,
		Debug = Verbose,
		Trace = Verbose
	}
}
