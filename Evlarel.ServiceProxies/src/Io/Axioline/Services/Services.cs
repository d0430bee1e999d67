/*
 * Declares PDI record access and the Axioline master. PdiRead returns its data through an out
 * array beside the result; the master's configuration calls all take a frame reference,
 * ResetMaster none, and AxioControl exchanges ushort arrays for a bare ushort return.
 */
namespace Evlarel.Io.Axioline.Services
{
	public interface IAcyclicCommunicationService
	{
		PdiResult PdiRead(PdiParam pdiParam, out byte[] data);
		PdiResult PdiWrite(PdiParam pdiParam, byte[] data);
	}

	public interface IAxioMasterService
	{
		ushort AxioControl(ushort[] inData, out ushort[] outData);
		AxioResult CreateConfiguration(ushort frameReference);
		AxioResult ReadConfiguration(ushort frameReference, out AxioDeviceConfiguration[] configuration);
		AxioResult WriteConfiguration(ushort frameReference, AxioDeviceConfiguration[] configuration);
		AxioResult ActivateConfiguration(ushort frameReference);
		AxioResult DeactivateConfiguration(ushort frameReference);
		AxioResult ResetMaster();
	}

	public struct PdiParam
	{
		public ushort Slot;
		public byte Subslot;
		public ushort Index;
		public byte Subindex;
	}

	public struct PdiResult
	{
		public ushort ErrorCode;
		public ushort AddInfo;
		public ushort Length;
	}

	/// <summary>
	/// Same three fields as PdiResult, but a separate type.
	/// </summary>
	public struct AxioResult
	{
		public ushort ErrorCode;
		public ushort AddInfo;
		public ushort Length;
	}

	public struct AxioDeviceConfiguration
	{
		public ushort Slot;
		public uint DeviceId;
		public ushort Flags;
	}
}
