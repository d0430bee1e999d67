/*
 * Implements IDeviceInfoService: GetItem and GetItems describe their string arguments and object
 * results with Utf8-marshalled TagInfo descriptors, wrap them in a CallMessage and pass it to the
 * inherited Invoke under method ids 1 and 2.
 */
#pragma warning disable 0108, 1591
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Device.Interface.Services
{
	public class DeviceInfoServiceProxy : RemotingProxyBase, IDeviceInfoService
	{
		public DeviceInfoServiceProxy():base(typeof(IDeviceInfoService),"Evlarel"){}

		public object GetItem( string identifier )
		{
			TagInfo[] argTags = new TagInfo[]{ new TagInfo( CoreType.String, AdeMarshalType.Utf8, typeof(string), false ) };
			TagInfo resultTag = new TagInfo( CoreType.Object, AdeMarshalType.Utf8, typeof(object), false );
			CallMessage call = new CallMessage( argTags, new object[]{ identifier }, resultTag );
			return Invoke( call, 1 ).ReturnValue;
		}
		/// <summary>
		/// Each array tag needs an ElementTag for its members; the result elements are untyped
		/// objects, so callers must cast each one themselves.
		/// </summary>
		public object[] GetItems( string[] identifiers )
		{
			TagInfo identifiersTag = new TagInfo( CoreType.Array, AdeMarshalType.Utf8, typeof(string[]), false );
			identifiersTag.ElementTag = new TagInfo( CoreType.String, AdeMarshalType.Utf8, typeof(string), false );
			TagInfo resultTag = new TagInfo( CoreType.Array, AdeMarshalType.Utf8, typeof(object[]), false );
			resultTag.ElementTag = new TagInfo( CoreType.Object, AdeMarshalType.Utf8, typeof(object), false );
			CallMessage call = new CallMessage( new TagInfo[]{ identifiersTag }, new object[]{ identifiers }, resultTag );
			return (object[]) Invoke( call, 2 ).ReturnValue;
		}
	}
}
