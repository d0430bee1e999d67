/*
 * Declares the Interbus master and PCP services. Master calls return an InterbusResult with a
 * result word and an additional error word; PCP calls address a device by a byte communication
 * reference, and Identify, Status, Read and Write add a byte invoke id. ReadConfiguration, unlike
 * the Axioline master's, takes no frame reference.
 */
namespace Evlarel.Io.Interbus.Services
{
	public interface IInterbusMasterService
	{
		ushort InterbusControl(ushort[] inData, out ushort[] outData);
		InterbusResult CreateConfiguration(ushort frameReference);
		InterbusResult ReadConfiguration(out DeviceConfiguration[] configuration);
		InterbusResult WriteConfiguration(ushort frameReference, DeviceConfiguration[] configuration);
		InterbusResult ActivateConfiguration(ushort frameReference);
		InterbusResult DeactivateConfiguration(ushort frameReference);
		InterbusResult StartDataTransfer();
		InterbusResult StopDataTransfer();
		InterbusResult AlarmStop();
	}

	public interface IPcpService
	{
		InitiateResult PcpInitiate(byte communicationReference);
		/// <summary>
		/// The only PCP call with no result, so an abort reports nothing back.
		/// </summary>
		void PcpAbort(byte communicationReference, byte reasonCode, byte[] abortDetail);
		IdentifyResult PcpIdentify(byte communicationReference, byte invokeId);
		StatusResult PcpStatus(byte communicationReference, byte invokeId);
		InterbusResult PcpRead(byte communicationReference, byte invokeId, ObjectAddress pcpObject, out byte[] data);
		InterbusResult PcpWrite(byte communicationReference, byte invokeId, ObjectAddress pcpObject, byte[] data);
	}

	/// <summary>
	/// Byte-based, matching the byte reasonCode PcpAbort takes.
	/// </summary>
	public enum PcpAbortCode : byte { Local }

	public struct InterbusResult
	{
		public ushort Result;
		public ushort AdditionalErrorInfo;
	}

	public struct ObjectAddress
	{
		public ushort Index;
		public byte Subindex;
	}

	/// <summary>
	/// Used twice in InitiateResult; ServiceSupported is a byte array of unfixed length.
	/// </summary>
	public struct InitiateConfirmation
	{
		public ushort SendBufferSize;
		public ushort ReceiveBufferSize;
		public byte[] ServiceSupported;
	}

	public struct InitiateResult
	{
		public ushort Result;
		public ushort AdditionalCode;
		public InitiateConfirmation PositiveConfirmation;
		public InitiateConfirmation NegativeConfirmation;
	}

	public struct IdentifyResult
	{
		public ushort Result;
		public ushort AdditionalCode;
		public string VendorName;
		public string ModelName;
		public string Revision;
	}

	public struct StatusResult
	{
		public ushort Result;
		public ushort AdditionalCode;
		public byte LogicalStatus;
		public byte PhysicalStatus;
		public byte[] LocalDetail;
	}

	/// <summary>
	/// A class, unlike the result structs here, so a configuration array's elements start as null.
	/// </summary>
	public class DeviceConfiguration
	{
		public ushort LengthCode;
		public ushort IdCode;
		public ushort Segment;
		public ushort Position;
	}
}
