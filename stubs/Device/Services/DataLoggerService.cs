// Stand-in for the controller firmware's data logger service (2): its sessions by name, each
// with its configuration properties, whether it persists, whether it runs, the variables it logs
// (those the data access service knows) and its trigger condition. The stand-in logs no data, so
// no session has rotated files. An unknown session or variable gives its error code.
using System;
using System.Collections.Generic;
using System.Linq;
using Evlarel.Plc.Gds.Services;
using Evlarel.Services.DataLogger.Services;

namespace DeviceStub
{
    public class DataLoggerService : IDataLoggerService2
    {
        public const ErrorCode UnknownSession = (ErrorCode)1, SessionExists = (ErrorCode)2, UnknownVariable = (ErrorCode)3;

        private class Session
        {
            public bool Persistent, Running;
            public readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
            public string[] Variables = new string[0];
            public string TriggerTask;
            public ushort PreCycleCount, PostCycleCount;
            public TriggerRpnItem[] TriggerCondition;
        }

        private readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();

        private ErrorCode With(string sessionName, Action<Session> action)
        {
            lock (Sessions)
            {
                if (!Sessions.TryGetValue(sessionName ?? "", out Session s)) return UnknownSession;
                action(s);
                return ErrorCode.None;
            }
        }

        public string[] ListSessionNames() { lock (Sessions) return Sessions.Keys.ToArray(); }

        public ErrorCode CreateSession(string sessionName, bool persistent)
        {
            lock (Sessions)
            {
                if (Sessions.ContainsKey(sessionName ?? "")) return SessionExists;
                Sessions[sessionName ?? ""] = new Session { Persistent = persistent };
                return ErrorCode.None;
            }
        }

        public ErrorCode RemoveSession(string sessionName) { lock (Sessions) return Sessions.Remove(sessionName ?? "") ? ErrorCode.None : UnknownSession; }

        public ErrorCode StartSession(string sessionName) { return With(sessionName, s => s.Running = true); }

        public ErrorCode StopSession(string sessionName) { return With(sessionName, s => s.Running = false); }

        public ErrorCode ConfigureSession(string sessionname, SessionProperty[] properties)
        {
            return With(sessionname, s => { foreach (SessionProperty p in properties) s.Properties[p.Name] = p.Value; });
        }

        public ErrorCode GetSessionConfiguration(string sessionname, out SessionProperty[] properties, out bool isPersistent)
        {
            SessionProperty[] found = null;
            bool persistent = false;
            ErrorCode error = With(sessionname, s => { found = s.Properties.Select(p => new SessionProperty { Name = p.Key, Value = p.Value }).ToArray(); persistent = s.Persistent; });
            properties = found;
            isPersistent = persistent;
            return error;
        }

        /// <summary>Logs the known variables among variableNames; the codes tell each one's fate.</summary>
        public ErrorCode[] SetVariables(string sessionName, string[] variableNames)
        {
            ReadItem[] items = Device.Service<IDataAccessService>().Read(variableNames);
            ErrorCode[] codes = items.Select(i => i.Error == DataAccessError.None && i.Value != null ? ErrorCode.None : UnknownVariable).ToArray();
            ErrorCode error = With(sessionName, s => s.Variables = variableNames.Where((n, i) => codes[i] == ErrorCode.None).ToArray());
            return error == ErrorCode.None ? codes : variableNames.Select(n => error).ToArray();
        }

        public ErrorCode GetLoggedVariables(string sessionName, out VariableInfo[] infos)
        {
            VariableInfo[] found = null;
            ErrorCode error = With(sessionName, s => found = s.Variables.Zip(Device.Service<IDataAccessService>().Read(s.Variables),
                (n, r) => new VariableInfo { Name = n, Type = (int)Convert.GetTypeCode(r.Value) }).ToArray());
            infos = found;
            return error;
        }

        /// <summary>
        /// This stub never returns logged values: every call throws NotSupportedException, whereas
        /// the data logger reads the session's recorded values of the named variables between
        /// startTime and endTime.
        /// </summary>
        public ErrorCode ReadVariablesData(string sessionName, DateTime startTime, DateTime endTime, string[] variableNames, out IEnumerator<object> values)
        {
            throw new NotSupportedException("Generic enumerators are not supported.");
        }

        public ErrorCode GetRotatedFileNames(string sessionname, out string[] filenames)
        {
            filenames = null;
            ErrorCode error = With(sessionname, s => { });
            if (error == ErrorCode.None) filenames = new string[0];
            return error;
        }

        public string[] GetSessionNames(string variablename)
        {
            lock (Sessions) return Sessions.Where(s => s.Value.Variables.Contains(variablename)).Select(s => s.Key).ToArray();
        }

        /// <summary>
        /// The trigger task, cycle counts and condition are only stored here and nothing in this
        /// stub reads them, so unlike the data logger no trigger ever fires.
        /// </summary>
        public ErrorCode SetTriggerCondition(string sessionName, string taskName, ushort preCycleCount, ushort postCycleCount, TriggerRpnItem[] triggerCondition)
        {
            return With(sessionName, s => { s.TriggerTask = taskName; s.PreCycleCount = preCycleCount; s.PostCycleCount = postCycleCount; s.TriggerCondition = triggerCondition; });
        }
    }
}
