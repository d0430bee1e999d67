/*
 * Declares the PROFINET controller services for AR statistics, diagnosis queries, texts, records,
 * address conversion, alarms and AR configuration, data and management. Devices are reached by
 * station name, by a ushort AR user id or by a uint node id, and several services pair a single
 * call with a batch over an array of keys. Results come back as a struct with its own error
 * fields, as a uint return with the value in an out parameter, or as a plain value.
 */
namespace Evlarel.Io.ProfinetStack.Controller.Services
{
	public interface IArStatisticService
	{
		/// <summary>
		/// Read takes one station while ReadChanges takes no key; MissedFramesGlobal also comes
		/// alone from ReadMissedFramesGlobal.
		/// </summary>
		ArStatisticValue Read(string stationName);
		ArStatisticValue[] ReadChanges();
		uint ReadMissedFramesGlobal();
		void Reset();
	}

	public interface IDiagnosisQueryService
	{
		DiagnosisItem[] Query(DiagnosisSource source, FilterLevel filterLevel, ChannelQualifier filterSeverity);
	}

	public interface ITextLookupService
	{
		/// <summary>
		/// Each lookup takes a language string beside its keys and returns a class, so the type
		/// allows null.
		/// </summary>
		DeviceIdentityInfo GetDeviceIdentityInfo(ushort arUserID, string language);
		NodeIdentityInfo GetNodeIdentityInfo(uint nodeID, string language);
		ChannelErrorTypeInfo GetChannelErrorTypeInfo(uint nodeID, ushort channelErrorType, ushort extChannelErrorType, string language);
		ChannelProcessAlarmReasonInfo GetChannelProcessAlarmReasonInfo(uint nodeID, ushort reason, ushort extReason, string language);
	}

	/// <summary>Declares ITextLookupService's four methods again so that ids 1 to 5 are its own methods in order.</summary>
	public interface ITextLookupService2
	{
		DeviceIdentityInfo GetDeviceIdentityInfo(ushort arUserID, string language);
		NodeIdentityInfo GetNodeIdentityInfo(uint nodeID, string language);
		ChannelErrorTypeInfo GetChannelErrorTypeInfo(uint nodeID, ushort channelErrorType, ushort extChannelErrorType, string language);
		ChannelProcessAlarmReasonInfo GetChannelProcessAlarmReasonInfo(uint nodeID, ushort reason, ushort extReason, string language);
		/// <summary>
		/// The one member ITextLookupService lacks; it adds a UsiDiagnosisInformation to the node
		/// id and language.
		/// </summary>
		UsiDiagnosisDetailInformation GetUsiDiagnosisInfo(uint nodeID, UsiDiagnosisInformation usiDiagnosis, string language);
	}

	public interface IAcyclicCommunicationService
	{
		/// <summary>
		/// Same name as the Axioline IAcyclicCommunicationService but its own type here, working on
		/// RecordParam and RecordResult.
		/// </summary>
		RecordResult RecordRead(RecordParam recordParam, out byte[] data);
		RecordResult RecordWrite(RecordParam recordParam, byte[] data);
	}

	public interface IAddressConversionService
	{
		/// <summary>
		/// Converts a ProfinetAddress to a uint id and back; each direction returns a uint beside
		/// the out value.
		/// </summary>
		uint AddressToId(ProfinetAddress address, out uint id);
		uint IdToAddress(uint id, out ProfinetAddress address);
	}

	public interface IAlarmService
	{
		uint ReceiveAlarm(uint id, out AlarmInfo alarmInfo);
		void EnableAutoAlarmAcknowledge(bool value);
	}

	public interface IArConfigurationService
	{
		ArConfiguration GetConfiguration(ushort arUserId);
		/// <summary>
		/// The batch form takes an array of AR user ids; each result carries its ARUserID, so
		/// entries can be matched to the request.
		/// </summary>
		ArConfiguration[] GetConfigurations(ushort[] arUserIds);
		ArDifference GetDifference(ushort arUserId);
		ArDifference[] GetDifferences(ushort[] arUserIds);
	}

	public interface IArDataService
	{
		ArInfo[] GetAllArInfo();
		string[] GetAllArAttributeNames(ushort arUserId);
		ArDataResult GetAttributeValue(ushort arUserId, string attributeName);
		ArDataResult[] GetAttributeValues(ushort arUserId, string[] attributeName);
		/// <summary>
		/// Only an array form exists here; each DiagnosticResult pairs its ARUserID with raw bytes.
		/// </summary>
		DiagnosticResult[] GetArDiagnosis(ushort[] arUserId);
	}

	public interface IArManagementService
	{
		/// <summary>
		/// Addresses the AR by station name, not AR user id, and each call, start and stop
		/// included, hands the state back through out.
		/// </summary>
		uint GetArState(string stationName, out uint arState);
		uint StartAr(string stationName, out uint arState);
		uint StopAr(string stationName, out uint arState);
	}

	public struct ArStatisticValue
	{
		public string StationName;
		public uint MissedFramesActual;
		public uint MissedFramesTotal;
		public uint MissedFramesGlobal;
		public uint ConnectionCount;
	}

	public struct RecordParam
	{
		public ushort Id;
		public ushort Index;
		public ushort Length;
		public uint Api;
		public ushort Slot;
		public ushort Subslot;
	}

	public struct RecordResult
	{
		public byte ErrorCode;
		public byte ErrorDecode;
		public byte ErrorCode1;
		public byte ErrorCode2;
		public ushort AdditionalValue1;
		public ushort AdditionalValue2;
		public uint Length;
	}

	public struct ProfinetAddress
	{
		public string StationName;
		public ushort Instance;
		public ushort Device;
		public ushort Vendor;
		public uint Api;
		public ushort Slot;
		public ushort Subslot;
	}

	public struct AlarmInfo
	{
		public ushort BlockType;
		public ushort BlockLength;
		public ushort BlockVersion;
		public ushort AlarmType;
		public uint Api;
		public ushort Slot;
		public ushort Subslot;
		public uint ModuleId;
		public uint SubmoduleId;
		public ushort AlarmSpecifier;
		public ushort UserStructId;
		public byte[] AlarmInfoItem;
		public bool NewAlarmReceived;
		public uint Id;
	}

	/// <summary>
	/// Differences nest from AR through API and module down to submodule, each level an array of
	/// the next.
	/// </summary>
	public struct ArDifference
	{
		public ushort ARUserID;
		public ApiDifference[] APIDifferences;
	}

	public struct ApiDifference
	{
		public uint ID;
		public ModuleDifference[] ModuleDifferences;
	}

	public struct ModuleDifference
	{
		public ushort Slot;
		public uint IdentNumber;
		public ushort State;
		public SubmoduleDifference[] SubmoduleDifferences;
	}

	public struct SubmoduleDifference
	{
		public uint NodeID;
		public ushort Subslot;
		public uint IdentNumber;
		public ushort State;
	}

	/// <summary>
	/// FilterLevel and ChannelQualifier name no values, so each is only a cast byte or uint.
	/// </summary>
	public enum FilterLevel : byte { }

	public enum ChannelQualifier : uint { }

	/// <summary>
	/// Passed to Query as the source and handed back in each DiagnosisItem, so one class covers
	/// node, AR, slot, subslot and channel addressing.
	/// </summary>
	public class DiagnosisSource
	{
		public uint NodeId;
		public ushort ArUserId;
		public uint Api;
		public ushort Slot;
		public ushort Subslot;
		public ushort Channel;
		public string StationName;
		public bool Recursive;
	}

	public class DiagnosisItem
	{
		public DiagnosisSource Source;
		public ChannelQualifier Qualifier;
		public byte[] Data;
	}

	public class DeviceIdentityInfo
	{
		public string StationName;
		public string VendorName;
		public string DeviceName;
		public string OrderNumber;
		public string InfoText;
	}

	public class NodeIdentityInfo
	{
		public string StationName;
		public string ModuleName;
		public string SubmoduleName;
		public string OrderNumber;
		public string Version;
		public string InfoText;
	}

	public class ChannelErrorTypeInfo
	{
		public ushort ChannelErrorType;
		public ushort ExtChannelErrorType;
		public string Name;
		public string Help;
	}

	public class ChannelProcessAlarmReasonInfo
	{
		public ushort Reason;
		public ushort ExtReason;
		public string Name;
		public string Help;
	}

	public class UsiDiagnosisInformation
	{
		public ushort UserStructureIdentifier;
		public ushort Length;
		public byte[] Data;
	}

	public class UsiDiagnosisDetailInformation
	{
		public string Name;
		public string Help;
		public string Detail;
	}

	public struct ArConfiguration
	{
		public ushort ARUserID;
		public string StationName;
	}

	public struct ArInfo
	{
		public ushort ARUserID;
		public string StationName;
	}

	public struct ArDataResult
	{
		public string Name;
		public object Value;
	}

	public struct DiagnosticResult
	{
		public ushort ARUserID;
		public byte[] Data;
	}
}
