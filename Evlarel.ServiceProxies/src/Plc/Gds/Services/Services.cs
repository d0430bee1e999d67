/*
 * Declares port access by name and subscriptions. Read returns ReadItems that each carry their own
 * DataAccessError, so one batch can hold good and failed items, and Write returns an error array
 * for its WriteItems. CreateSubscription and CreateRecordingSubscription return a uint id that
 * every other ISubscriptionService call takes first.
 */
namespace Evlarel.Plc.Gds.Services
{
	public interface IDataAccessService
	{
		ReadItem ReadSingle(string portName);
		ReadItem[] Read(string[] portNames);
		DataAccessError WriteSingle(WriteItem data);
		DataAccessError[] Write(WriteItem[] data);
	}

	public interface ISubscriptionService
	{
		uint CreateSubscription(SubscriptionKind kind);
		uint CreateRecordingSubscription(ushort recordCount);
		DataAccessError AddVariable(uint subscriptionId, string variableName);
		DataAccessError[] AddVariables(uint subscriptionId, string[] variableNames);
		DataAccessError RemoveVariable(uint subscriptionId, string variableName);
		DataAccessError Subscribe(uint subscriptionId, ulong sampleRate);
		DataAccessError Resubscribe(uint subscriptionId, ulong sampleRate);
		DataAccessError Unsubscribe(uint subscriptionId);
		DataAccessError DeleteSubscription(uint subscriptionId);
		DataAccessError GetVariableInfos(uint subscriptionId, out VariableInfo[] variableInfo);
		DataAccessError GetTimeStampedVariableInfos(uint subscriptionId, out VariableInfo[] variableInfo);
		DataAccessError GetRecordInfos(uint subscriptionId, out VariableInfo[][] recordInfos);
		DataAccessError ReadValues(uint subscriptionId, out object[] values);
		DataAccessError ReadTimeStampedValues(uint subscriptionId, out object[] values);
		DataAccessError ReadRecords(uint subscriptionId, ushort count, out object[] records);
	}

	/// <summary>
	/// Only None is named; GET_EXCEPTION_INFOS counts any other value as a failed read.
	/// </summary>
	public enum DataAccessError { None }

	public enum SubscriptionKind { }

	/// <summary>
	/// Value is untyped, so callers convert it, as GET_EXCEPTION_INFOS does with Convert.ToUInt32
	/// and as string.
	/// </summary>
	public struct ReadItem
	{
		public DataAccessError Error;
		public object Value;
	}

	public struct WriteItem
	{
		public string PortName;
		public object Value;
	}

	/// <summary>
	/// Also the element type of the data logger's GetLoggedVariables.
	/// </summary>
	public struct VariableInfo
	{
		public string Name;
		public int Type;
	}
}
