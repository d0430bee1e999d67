/*
 * Implements IDeviceStatusService with the same shape as the info proxy: string identifiers tagged
 * Utf8 go out and object values come back through the inherited Invoke, under method id 1 for one
 * item and 2 for a batch.
 */
#pragma warning disable 0108, 1591
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Device.Interface.Services
{
	public class DeviceStatusServiceProxy : RemotingProxyBase, IDeviceStatusService
	{
		public DeviceStatusServiceProxy():base(typeof(IDeviceStatusService),"Evlarel"){}

		public object GetItem( string identifier )
		{
			TagInfo[] argTags = new TagInfo[]{ new TagInfo( CoreType.String, AdeMarshalType.Utf8, typeof(string), false ) };
			TagInfo resultTag = new TagInfo( CoreType.Object, AdeMarshalType.Utf8, typeof(object), false );
			CallMessage call = new CallMessage( argTags, new object[]{ identifier }, resultTag );
			return Invoke( call, 1 ).ReturnValue;
		}
		/// <summary>
		/// Casting ReturnValue to object[] yields null rather than throwing if no array comes back;
		/// each element is an untyped object.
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
