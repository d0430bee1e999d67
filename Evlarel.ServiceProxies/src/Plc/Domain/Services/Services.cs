/*
 * Declares PLC control and info services. Every control call takes an async flag and returns void,
 * state is read separately through GetPlcState, and info items come back as objects keyed by
 * PlcInfoId.
 */
namespace Evlarel.Plc.Domain.Services
{
	public interface IPlcManagerService
	{
		void Load(bool async);
		void Start(PlcStartKind startKind, bool async);
		void Stop(bool async);
		void Reset(bool async);
		PlcState GetPlcState();
	}

	/// <summary>Declares IPlcManagerService's five methods again so that ids 1 to 7 are its own methods in order.</summary>
	public interface IPlcManagerService2
	{
		void Load(bool async);
		void Start(PlcStartKind startKind, bool async);
		void Stop(bool async);
		void Reset(bool async);
		PlcState GetPlcState();
		void Change(bool async);
		void Restart(PlcStartKind startKind, bool async);
	}

	public interface IPlcInfoService
	{
		object GetInfo(PlcInfoId identifier);
		object[] GetInfos(PlcInfoId[] identifiers);
	}

	public enum PlcStartKind : byte { }

	public enum PlcState : uint { }

	public enum PlcInfoId { }
}
