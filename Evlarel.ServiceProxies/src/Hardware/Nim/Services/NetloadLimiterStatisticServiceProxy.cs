/*
 * Implements INetloadLimiterStatisticService: reading the statistic of one network interface or of
 * several at once, and resetting one. Interface ids travel as UInt8 tags, and results come back
 * either as NetloadLimiterStatisticResult structs tagged with FieldCount 5 or as a
 * NetloadLimiterErrorCode. All three calls go through the inherited Invoke under ids 1 to 3 in
 * declaration order.
 */
#pragma warning disable 0108, 1591
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Hardware.Nim.Services
{
	public class NetloadLimiterStatisticServiceProxy : RemotingProxyBase, INetloadLimiterStatisticService
	{
		public NetloadLimiterStatisticServiceProxy():base(typeof(INetloadLimiterStatisticService),"Evlarel"){}

		public NetloadLimiterStatisticResult GetStatistic( byte networkInterfaceId )
		{
			TagInfo[] argTags = new TagInfo[]{ new TagInfo( CoreType.UInt8, AdeMarshalType.None, typeof(byte), false ) };
			TagInfo resultTag = new TagInfo( CoreType.Struct, AdeMarshalType.None, typeof(NetloadLimiterStatisticResult), false ) { FieldCount = 5 };
			CallMessage call = new CallMessage( argTags, new object[]{ networkInterfaceId }, resultTag );
			return (NetloadLimiterStatisticResult) Invoke( call, 1 ).ReturnValue;
		}
		/// <summary>
		/// The byte[] ids are tagged as an array with UInt8 element tags, and the result array's
		/// element tag repeats the struct tag from GetStatistic, so both must change together.
		/// </summary>
		public NetloadLimiterStatisticResult[] GetStatistics( byte[] networkInterfaceIds )
		{
			TagInfo idsTag = new TagInfo( CoreType.Array, AdeMarshalType.None, typeof(byte[]), false );
			idsTag.ElementTag = new TagInfo( CoreType.UInt8, AdeMarshalType.None, typeof(byte), false );
			TagInfo resultTag = new TagInfo( CoreType.Array, AdeMarshalType.None, typeof(NetloadLimiterStatisticResult[]), false );
			resultTag.ElementTag = new TagInfo( CoreType.Struct, AdeMarshalType.None, typeof(NetloadLimiterStatisticResult), false ) { FieldCount = 5 };
			CallMessage call = new CallMessage( new TagInfo[]{ idsTag }, new object[]{ networkInterfaceIds }, resultTag );
			return (NetloadLimiterStatisticResult[]) Invoke( call, 2 ).ReturnValue;
		}
		/// <summary>
		/// Builds its enum tag inline with an Int32 element tag, the same shape that ErrorCodeTag
		/// produces in the limiter proxy.
		/// </summary>
		public NetloadLimiterErrorCode ResetStatistic( byte networkInterfaceId )
		{
			TagInfo[] argTags = new TagInfo[]{ new TagInfo( CoreType.UInt8, AdeMarshalType.None, typeof(byte), false ) };
			TagInfo resultTag = new TagInfo( CoreType.Enum, AdeMarshalType.None, typeof(NetloadLimiterErrorCode), false );
			resultTag.ElementTag = new TagInfo( CoreType.Int32, AdeMarshalType.None, null, false );
			CallMessage call = new CallMessage( argTags, new object[]{ networkInterfaceId }, resultTag );
			return (NetloadLimiterErrorCode) Invoke( call, 3 ).ReturnValue;
		}
	}
}
