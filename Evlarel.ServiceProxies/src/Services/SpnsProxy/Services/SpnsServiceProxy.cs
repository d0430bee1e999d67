/*
 * Passes raw byte requests and firmware-update commands to the remote service. Invoke sends the
 * request bytes and returns the reply array through its out parameter. StartSpnsFirmwareUpdate
 * sends a UInt32 options word and returns nothing. GetSpnsFirmwareUpdateStatus reads a status enum
 * carried as Int32. Each call is independent and builds its own tags.
 */
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Services.SpnsProxy.Services
{
    /// <summary>
    /// Forwards ISpnsService calls to the remote "Evlarel" service. Each method is matched on the far
    /// side by the number passed to Invoke, not by its name.
    /// </summary>
    public class SpnsServiceProxy : RemotingProxyBase, ISpnsService
    {
        #region Methods

        public SpnsServiceProxy() : base(typeof(ISpnsService), "Evlarel") { }

        public void Invoke(byte[] request, out byte[] response)
        {
            // Both byte arrays are tagged as Array with a UInt8 element. Only the second has true
            // as its last flag, which matches the out parameter response.
            var inArgTags = new TagInfo[] {
				new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(byte[]), false) {
					ElementTag = new TagInfo(CoreType.UInt8, AdeMarshalType.None, typeof(byte), false)
				},
				new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(byte[]), true) {
					ElementTag = new TagInfo(CoreType.UInt8, AdeMarshalType.None, typeof(byte), false)
				}
			};
            object[] args = new object[] { request, null };
            var rtnTag = new TagInfo(CoreType.Void, AdeMarshalType.None, typeof(void), false);
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            ResponseMessage res = base.Invoke(callMsg, 1);
            // The reply array is read from OutArgs at index 1, the position of response in args.
            // If that element is null, response is left null, because casting null to byte[]
            // succeeds.
            response = (byte[])((Array)res.OutArgs).GetValue(1);
        }

        public void StartSpnsFirmwareUpdate(UInt32 options)
        {
            var inArgTags = new TagInfo[] {
				new TagInfo(CoreType.UInt32, AdeMarshalType.None, typeof(UInt32), false)
			};
            object[] args = new object[] { options };
            var rtnTag = new TagInfo(CoreType.Void, AdeMarshalType.None, typeof(void), false);
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            // The ResponseMessage is discarded because the return is tagged Void and the method
            // has no out parameters.
            base.Invoke(callMsg, 2);
        }

        public SpnsFWUpdateStatus GetSpnsFirmwareUpdateStatus()
        {
            var inArgTags = new TagInfo[] {
			};
            object[] args = new object[] { };
            var rtnTag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(SpnsFWUpdateStatus), false) {
				ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.None, null, false)
			};
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            return (SpnsFWUpdateStatus)base.Invoke(callMsg, 3).ReturnValue;
        }

        #endregion

    }
}
