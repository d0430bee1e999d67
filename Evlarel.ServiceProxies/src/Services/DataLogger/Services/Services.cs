/*
 * Declares the data logger session service: sessions are created, configured, started, stopped and
 * removed by name, and get variables and a trigger condition. Methods keep their ids by position
 * counted from 1, so SetVariables is id 9 and SetTriggerCondition id 14.
 */
using System;
using System.Collections.Generic;

namespace Evlarel.Services.DataLogger.Services
{
	public interface IDataLoggerService2
	{
		string[] ListSessionNames();
		ErrorCode CreateSession(string sessionName, bool persistent);
		ErrorCode RemoveSession(string sessionName);
		ErrorCode StartSession(string sessionName);
		ErrorCode StopSession(string sessionName);
		ErrorCode ConfigureSession(string sessionname, SessionProperty[] properties);
		ErrorCode GetSessionConfiguration(string sessionname, out SessionProperty[] properties, out bool isPersistent);
		/// <summary>Method id 8, which the proxy never calls; it keeps the later methods at their ids.</summary>
		[Obsolete]
		void UnusedMethod8() { throw new NotSupportedException(); }
		ErrorCode[] SetVariables(string sessionName, string[] variableNames);
		ErrorCode GetLoggedVariables(string sessionName, out Evlarel.Plc.Gds.Services.VariableInfo[] infos);
		/// <summary>
		/// Values come as an enumerator to step through rather than an array, for the span from
		/// startTime to endTime.
		/// </summary>
		ErrorCode ReadVariablesData(string sessionName, DateTime startTime, DateTime endTime, string[] variableNames, out IEnumerator<object> values);
		ErrorCode GetRotatedFileNames(string sessionname, out string[] filenames);
		string[] GetSessionNames(string variablename);
		/// <summary>
		/// The cycle counts are ushort, so each is at most 65535.
		/// </summary>
		ErrorCode SetTriggerCondition(string sessionName, string taskName, ushort preCycleCount, ushort postCycleCount, TriggerRpnItem[] triggerCondition);
	}

	public enum ErrorCode { None }

	public struct SessionProperty
	{
		public string Name;
		public string Value;
	}

	public struct TriggerRpnItem
	{
		public int Type;
		public object Value;
	}
}
