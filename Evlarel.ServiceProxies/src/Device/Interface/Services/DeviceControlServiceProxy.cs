/*
 * Implements IDeviceControlService by describing each call's argument and result types as TagInfo
 * descriptors, packing them with the values into a CallMessage and passing it to the inherited
 * Invoke with a method id. The ids 1 to 3 follow declaration order, and the two methods that take
 * a ushort type share one helper.
 */
#pragma warning disable 0108, 1591
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Device.Interface.Services
{
	public class DeviceControlServiceProxy : RemotingProxyBase, IDeviceControlService
	{
		public DeviceControlServiceProxy():base(typeof(IDeviceControlService),"Evlarel"){}

		/// <summary>
		/// The enum result is tagged with an Int32 element tag and no CLR type; a null ReturnValue
		/// would make the unboxing cast throw.
		/// </summary>
		private AccessErrorCode InvokeTypeCall( ushort type, short methodId )
		{
			TagInfo[] argTags = new TagInfo[]{ new TagInfo( CoreType.UInt16, AdeMarshalType.None, typeof(ushort), false ) };
			TagInfo resultTag = new TagInfo( CoreType.Enum, AdeMarshalType.None, typeof(AccessErrorCode), false );
			resultTag.ElementTag = new TagInfo( CoreType.Int32, AdeMarshalType.None, null, false );
			CallMessage call = new CallMessage( argTags, new object[]{ type }, resultTag );
			return (AccessErrorCode) Invoke( call, methodId ).ReturnValue;
		}

		public void RestartDevice()
		{
			TagInfo resultTag = new TagInfo( CoreType.Void, AdeMarshalType.None, typeof(void), false );
			CallMessage call = new CallMessage( new TagInfo[0], new object[0], resultTag );
			Invoke( call, 1 );
		}
		public AccessErrorCode ResetToFactoryDefaults( ushort resetType )
		{
			return InvokeTypeCall( resetType, 2 );
		}
		public AccessErrorCode StartFirmwareUpdate( ushort updateType )
		{
			return InvokeTypeCall( updateType, 3 );
		}
	}
}
