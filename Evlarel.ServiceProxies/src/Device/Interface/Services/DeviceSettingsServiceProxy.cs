/*
 * Implements IDeviceSettingsService with single and batch reads and writes of settings. Reads send
 * Utf8 setting names and get DeviceSettingResult structs back, while writes send DeviceSettingItem
 * structs and get AccessErrorCode values. Each method builds TagInfo descriptors, wraps them with
 * the values in a CallMessage and calls the inherited Invoke under ids 1 to 4 in declaration
 * order.
 */
#pragma warning disable 0108, 1591
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Device.Interface.Services
{
	public class DeviceSettingsServiceProxy : RemotingProxyBase, IDeviceSettingsService
	{
		public DeviceSettingsServiceProxy():base(typeof(IDeviceSettingsService),"Evlarel"){}

		/// <summary>
		/// A fresh tag is built on each call; the enum is carried with an Int32 element tag and a
		/// null CLR type, and WriteValues nests it as the element tag of its array.
		/// </summary>
		private static TagInfo ErrorCodeTag()
		{
			TagInfo tag = new TagInfo( CoreType.Enum, AdeMarshalType.None, typeof(AccessErrorCode), false );
			tag.ElementTag = new TagInfo( CoreType.Int32, AdeMarshalType.None, null, false );
			return tag;
		}

		public DeviceSettingResult ReadValue( string setting )
		{
			TagInfo[] argTags = new TagInfo[]{ new TagInfo( CoreType.String, AdeMarshalType.Utf8, typeof(string), false ) };
			// FieldCount is 2 at every site that tags DeviceSettingResult or DeviceSettingItem, so
			// a change to either struct's count has to be made at each one.
			TagInfo resultTag = new TagInfo( CoreType.Struct, AdeMarshalType.None, typeof(DeviceSettingResult), false ) { FieldCount = 2 };
			CallMessage call = new CallMessage( argTags, new object[]{ setting }, resultTag );
			return (DeviceSettingResult) Invoke( call, 1 ).ReturnValue;
		}
		public DeviceSettingResult[] ReadValues( string[] settings )
		{
			TagInfo settingsTag = new TagInfo( CoreType.Array, AdeMarshalType.Utf8, typeof(string[]), false );
			settingsTag.ElementTag = new TagInfo( CoreType.String, AdeMarshalType.Utf8, typeof(string), false );
			TagInfo resultTag = new TagInfo( CoreType.Array, AdeMarshalType.None, typeof(DeviceSettingResult[]), false );
			resultTag.ElementTag = new TagInfo( CoreType.Struct, AdeMarshalType.None, typeof(DeviceSettingResult), false ) { FieldCount = 2 };
			CallMessage call = new CallMessage( new TagInfo[]{ settingsTag }, new object[]{ settings }, resultTag );
			return (DeviceSettingResult[]) Invoke( call, 2 ).ReturnValue;
		}
		public AccessErrorCode WriteValue( DeviceSettingItem settingItem )
		{
			TagInfo itemTag = new TagInfo( CoreType.Struct, AdeMarshalType.None, typeof(DeviceSettingItem), false ) { FieldCount = 2 };
			CallMessage call = new CallMessage( new TagInfo[]{ itemTag }, new object[]{ settingItem }, ErrorCodeTag() );
			return (AccessErrorCode) Invoke( call, 3 ).ReturnValue;
		}
		/// <summary>
		/// The array tag reuses WriteValue's item tag and error tag as its element tags, so the
		/// batch and single forms stay described alike.
		/// </summary>
		public AccessErrorCode[] WriteValues( DeviceSettingItem[] settingItems )
		{
			TagInfo itemsTag = new TagInfo( CoreType.Array, AdeMarshalType.None, typeof(DeviceSettingItem[]), false );
			itemsTag.ElementTag = new TagInfo( CoreType.Struct, AdeMarshalType.None, typeof(DeviceSettingItem), false ) { FieldCount = 2 };
			TagInfo resultTag = new TagInfo( CoreType.Array, AdeMarshalType.None, typeof(AccessErrorCode[]), false );
			resultTag.ElementTag = ErrorCodeTag();
			CallMessage call = new CallMessage( new TagInfo[]{ itemsTag }, new object[]{ settingItems }, resultTag );
			return (AccessErrorCode[]) Invoke( call, 4 ).ReturnValue;
		}
	}
}
