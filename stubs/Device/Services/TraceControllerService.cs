// Stand-in for the controller firmware's trace controller: the trace sessions loaded from
// configuration files in the device's file folder (FileService.Root; a configuration holding
// "snapshot" sets up a snapshot session), started, stopped and destroyed by name, and whether the
// tracepoint library is loaded. The session daemon is the stand-in itself, always alive. An
// unknown session or configuration file gives false.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evlarel.Services.TraceController.Services;

namespace DeviceStub
{
    public class TraceControllerService : ITraceControllerService
    {
        private class Session { public bool Snapshot, Enabled; }
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        public bool TracepointLibLoaded;
        /// <summary>How often the outputs of snapshot sessions were saved.</summary>
        public int Saves;

        private bool With(string session, System.Action<Session> action)
        {
            lock (sessions)
            {
                if (!sessions.TryGetValue(session ?? "", out Session s)) return false;
                action(s);
                return true;
            }
        }

        public bool IsSessionDaemonAlive() { return true; }

        public bool LoadSessionConfiguration(string session, string path)
        {
            string full = FileService.Full(path);
            if (!File.Exists(full)) return false;
            lock (sessions) sessions[session ?? ""] = new Session { Snapshot = File.ReadAllText(full).Contains("snapshot") };
            return true;
        }

        public string[] ListSessions() { lock (sessions) return sessions.Keys.ToArray(); }

        public bool StartSession(string session) { return With(session, s => s.Enabled = true); }

        public bool StopSession(string session) { return With(session, s => s.Enabled = false); }

        public bool DestroySession(string session) { lock (sessions) return sessions.Remove(session ?? ""); }

        public void LoadTracepointLib() { TracepointLibLoaded = true; }

        public void UnloadTracepointLib() { TracepointLibLoaded = false; }

        /// <summary>Saves the outputs of the running snapshot sessions (false when none runs), stopping them when asked.</summary>
        public bool TriggerSavingTraceOutputs(bool stopTriggerSession)
        {
            lock (sessions)
            {
                Session[] running = sessions.Values.Where(s => s.Snapshot && s.Enabled).ToArray();
                if (running.Length == 0) return false;
                Saves++;
                foreach (Session s in running) s.Enabled &= !stopTriggerSession;
                return true;
            }
        }

        public bool IsSessionInSnapshotMode(string session) { bool snapshot = false; return With(session, s => snapshot = s.Snapshot) && snapshot; }

        public bool IsSessionEnabled(string session) { bool enabled = false; return With(session, s => enabled = s.Enabled) && enabled; }

        public bool IsSessionLoaded(string session) { return With(session, s => { }); }
    }
}
