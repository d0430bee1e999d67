/*
 * Reads and sets the server trace level; setting reports only a bool.
 */
namespace Evlarel.Services.OpcUAServer.Services
{
	public interface ITraceSettingsService
	{
		TraceLevel GetServerTraceLevel();
		bool SetServerTraceLevel(TraceLevel level);
	}

	public enum TraceLevel : byte { }
}
