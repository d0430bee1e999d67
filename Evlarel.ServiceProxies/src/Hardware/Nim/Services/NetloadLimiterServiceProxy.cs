/*
 * Implements INetloadLimiterService for a network interface chosen by a byte id: reading and
 * writing limiter settings, setting byte and packet limits, switching each limiter on or off and
 * reading its state. Every call sends the interface byte as argument 0 and returns a
 * NetloadLimiterErrorCode, and three private helpers build the shared tags and the single-argument
 * calls. Method ids 1 to 9 follow declaration order and are passed to the inherited Invoke.
 */
#pragma warning disable 0108, 1591
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Hardware.Nim.Services
{
	public class NetloadLimiterServiceProxy : RemotingProxyBase, INetloadLimiterService
	{
		public NetloadLimiterServiceProxy():base(typeof(INetloadLimiterService),"Evlarel"){}

		private static TagInfo InterfaceTag()
		{
			return new TagInfo( CoreType.UInt8, AdeMarshalType.None, typeof(byte), false );
		}
		private static TagInfo ErrorCodeTag()
		{
			TagInfo tag = new TagInfo( CoreType.Enum, AdeMarshalType.None, typeof(NetloadLimiterErrorCode), false );
			tag.ElementTag = new TagInfo( CoreType.Int32, AdeMarshalType.None, null, false );
			return tag;
		}
		/// <summary>
		/// Serves the four enable and disable methods, which differ only in the method id they pass
		/// (5 to 8).
		/// </summary>
		private NetloadLimiterErrorCode InvokeInterfaceCall( byte networkInterface, short methodId )
		{
			CallMessage call = new CallMessage( new TagInfo[]{ InterfaceTag() }, new object[]{ networkInterface }, ErrorCodeTag() );
			return (NetloadLimiterErrorCode) Invoke( call, methodId ).ReturnValue;
		}

		public NetloadLimiterErrorCode GetSettings( byte networkInterface, out NetloadLimiterSettings settings )
		{
			// The last TagInfo flag is true only for the out structs here and in GetState, whose
			// argument slot is sent as null; the filled value comes back in OutArgs.
			TagInfo settingsTag = new TagInfo( CoreType.Struct, AdeMarshalType.None, typeof(NetloadLimiterSettings), true ) { FieldCount = 4 };
			CallMessage call = new CallMessage( new TagInfo[]{ InterfaceTag(), settingsTag }, new object[]{ networkInterface, null }, ErrorCodeTag() );
			ResponseMessage response = Invoke( call, 1 );
			// Index 1 matches the struct's position after the interface byte at index 0; the out
			// value is assigned before the error code is read.
			settings = (NetloadLimiterSettings) ((object[]) response.OutArgs)[1];
			return (NetloadLimiterErrorCode) response.ReturnValue;
		}
		public NetloadLimiterErrorCode SetSettings( byte networkInterface, NetloadLimiterSettings settings )
		{
			TagInfo settingsTag = new TagInfo( CoreType.Struct, AdeMarshalType.None, typeof(NetloadLimiterSettings), false ) { FieldCount = 4 };
			CallMessage call = new CallMessage( new TagInfo[]{ InterfaceTag(), settingsTag }, new object[]{ networkInterface, settings }, ErrorCodeTag() );
			return (NetloadLimiterErrorCode) Invoke( call, 2 ).ReturnValue;
		}
		/// <summary>
		/// The byte limit is tagged UInt32 and the packet limit UInt16 to match the uint and ushort
		/// parameters, so changing a parameter type needs the matching CoreType.
		/// </summary>
		public NetloadLimiterErrorCode SetByteLimit( byte networkInterface, uint limit )
		{
			TagInfo limitTag = new TagInfo( CoreType.UInt32, AdeMarshalType.None, typeof(uint), false );
			CallMessage call = new CallMessage( new TagInfo[]{ InterfaceTag(), limitTag }, new object[]{ networkInterface, limit }, ErrorCodeTag() );
			return (NetloadLimiterErrorCode) Invoke( call, 3 ).ReturnValue;
		}
		public NetloadLimiterErrorCode SetPacketLimit( byte networkInterface, ushort limit )
		{
			TagInfo limitTag = new TagInfo( CoreType.UInt16, AdeMarshalType.None, typeof(ushort), false );
			CallMessage call = new CallMessage( new TagInfo[]{ InterfaceTag(), limitTag }, new object[]{ networkInterface, limit }, ErrorCodeTag() );
			return (NetloadLimiterErrorCode) Invoke( call, 4 ).ReturnValue;
		}
		public NetloadLimiterErrorCode EnableByteLimiter( byte networkInterface )
		{
			return InvokeInterfaceCall( networkInterface, 5 );
		}
		public NetloadLimiterErrorCode DisableByteLimiter( byte networkInterface )
		{
			return InvokeInterfaceCall( networkInterface, 6 );
		}
		public NetloadLimiterErrorCode EnablePacketLimiter( byte networkInterface )
		{
			return InvokeInterfaceCall( networkInterface, 7 );
		}
		public NetloadLimiterErrorCode DisablePacketLimiter( byte networkInterface )
		{
			return InvokeInterfaceCall( networkInterface, 8 );
		}
		/// <summary>
		/// Follows the GetSettings pattern with method id 9; a null out slot in the reply would
		/// make the unboxing cast throw NullReferenceException.
		/// </summary>
		public NetloadLimiterErrorCode GetState( byte networkInterface, out NetloadLimiterState state )
		{
			TagInfo stateTag = new TagInfo( CoreType.Struct, AdeMarshalType.None, typeof(NetloadLimiterState), true ) { FieldCount = 2 };
			CallMessage call = new CallMessage( new TagInfo[]{ InterfaceTag(), stateTag }, new object[]{ networkInterface, null }, ErrorCodeTag() );
			ResponseMessage response = Invoke( call, 9 );
			state = (NetloadLimiterState) ((object[]) response.OutArgs)[1];
			return (NetloadLimiterErrorCode) response.ReturnValue;
		}
	}
}
