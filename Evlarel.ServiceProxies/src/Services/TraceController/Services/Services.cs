/*
 * Loads, lists, starts, stops, destroys and queries trace sessions by name, and loads or unloads
 * the tracepoint library; most calls return a bool and none an error code.
 */
namespace Evlarel.Services.TraceController.Services
{
	public interface ITraceControllerService
	{
		bool IsSessionDaemonAlive();
		bool LoadSessionConfiguration(string session, string path);
		string[] ListSessions();
		bool StartSession(string session);
		bool StopSession(string session);
		bool DestroySession(string session);
		void LoadTracepointLib();
		void UnloadTracepointLib();
		bool TriggerSavingTraceOutputs(bool stopTriggerSession);
		bool IsSessionInSnapshotMode(string session);
		bool IsSessionEnabled(string session);
		bool IsSessionLoaded(string session);
	}
}
