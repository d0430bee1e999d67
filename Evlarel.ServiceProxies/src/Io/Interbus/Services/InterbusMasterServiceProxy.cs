/*
 * Exposes Interbus master operations by forwarding each interface call to a remote service through
 * the inherited Invoke. Each method follows the same steps. It describes every parameter with a
 * TagInfo, places the argument values in a parallel object array, and describes the return value
 * with one more TagInfo. It then wraps these in a CallMessage and sends it with a number that is
 * unique to that method in this class. Results come back from the ResponseMessage: the return
 * value from ReturnValue, and any out argument from OutArgs at the same position the parameter
 * holds in the tag array. No state is kept between calls.
 */
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Services;
using Ade.CommonRemoting.Internal;

namespace Evlarel.Io.Interbus.Services
{
    public class InterbusMasterServiceProxy : Ade.CommonRemoting.Services.RemotingProxyBase, IInterbusMasterService
    {
        public InterbusMasterServiceProxy() : base(typeof(IInterbusMasterService), "Evlarel") {}

        /// <summary>
        /// Sends inData and receives two results: the UInt16 return value and the outData array,
        /// which is read from slot 1 of the response's OutArgs.
        /// </summary>
        public UInt16 InterbusControl(UInt16[] inData, out UInt16[] outData)
        {
            // The two tags line up with the two parameters by position. Only the second tag, which
            // describes outData, has its last argument set to true. Both arrays carry UInt16
            // elements, described through ElementTag.
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.Array, 0, typeof(UInt16[]), false) { ElementTag = new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false) }, 
                new TagInfo(CoreType.Array, 0, typeof(UInt16[]), true) { ElementTag = new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false) }, 
            };
                
            // outData has no input value, so its slot holds null. The slot is still needed so that
            // sInitArgs stays the same length as sTags and each argument keeps the same index as
            // its tag.
            object[] sInitArgs = { inData, null };

            TagInfo rTag = new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false);

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 1);

            // Slot 1 is used because outData is the second parameter. If that slot holds something
            // other than a UInt16[], the cast throws InvalidCastException, and outData stays
            // unassigned because the method exits with the exception.
            outData = (UInt16[])((object[])resp.OutArgs)[1];

            // Unboxing requires a boxed UInt16. A null ReturnValue throws NullReferenceException,
            // and a boxed value of any other type throws InvalidCastException.
            return (UInt16)resp.ReturnValue;
        }

        public InterbusResult CreateConfiguration(UInt16 frameReference)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false), 
            };
                
            object[] sInitArgs = { frameReference };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(InterbusResult), false);
            // Every method here that returns InterbusResult declares a FieldCount of 2. Changing
            // that shape means editing each of these methods.
            rTag.FieldCount = 2;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 2);

            return (InterbusResult)resp.ReturnValue;
        }

        /// <summary>
        /// This method takes no input. Its only parameter is out, so the single tag is flagged
        /// true, and the single argument slot is null.
        /// </summary>
        public InterbusResult ReadConfiguration(out DeviceConfiguration[] configuration)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.Array, 0, typeof(DeviceConfiguration[]), true) { ElementTag = new TagInfo(CoreType.Class, 0, typeof(DeviceConfiguration), false) { FieldCount = 4 } }, 
            };
                
            object[] sInitArgs = { null };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(InterbusResult), false);
            rTag.FieldCount = 2;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 3);

            // Slot 0 is read here because configuration is the first and only parameter. A null
            // entry gives a null array, since casting null to an array type does not throw.
            configuration = (DeviceConfiguration[])((object[])resp.OutArgs)[0];

            return (InterbusResult)resp.ReturnValue;
        }

        /// <summary>
        /// Unlike ReadConfiguration, the configuration array here is input: its tag's last argument
        /// is false, and the array itself is passed in sInitArgs. No OutArgs are read.
        /// </summary>
        public InterbusResult WriteConfiguration(UInt16 frameReference, DeviceConfiguration[] configuration)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false), 
                new TagInfo(CoreType.Array, 0, typeof(DeviceConfiguration[]), false) { ElementTag = new TagInfo(CoreType.Class, 0, typeof(DeviceConfiguration), false) { FieldCount = 4 } }, 
            };
                
            object[] sInitArgs = { frameReference, configuration };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(InterbusResult), false);
            rTag.FieldCount = 2;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            // Invoke numbers for this class run from 1 for InterbusControl to 9 for AlarmStop, in
            // declaration order.
            ResponseMessage resp = Invoke(call, 4);

            return (InterbusResult)resp.ReturnValue;
        }

        public InterbusResult ActivateConfiguration(UInt16 frameReference)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false), 
            };
                
            object[] sInitArgs = { frameReference };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(InterbusResult), false);
            rTag.FieldCount = 2;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 5);

            return (InterbusResult)resp.ReturnValue;
        }

        public InterbusResult DeactivateConfiguration(UInt16 frameReference)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false), 
            };
                
            object[] sInitArgs = { frameReference };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(InterbusResult), false);
            rTag.FieldCount = 2;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 6);

            return (InterbusResult)resp.ReturnValue;
        }

        /// <summary>
        /// StartDataTransfer takes no parameters, so the tag and argument arrays are both empty.
        /// They must stay the same length as each other.
        /// </summary>
        public InterbusResult StartDataTransfer()
        {
            TagInfo[] sTags = 
            {
            };
                
            object[] sInitArgs = { };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(InterbusResult), false);
            rTag.FieldCount = 2;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 7);

            return (InterbusResult)resp.ReturnValue;
        }

        /// <summary>
        /// StopDataTransfer differs from StartDataTransfer only in the number it sends, which is 8.
        /// </summary>
        public InterbusResult StopDataTransfer()
        {
            TagInfo[] sTags = 
            {
            };
                
            object[] sInitArgs = { };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(InterbusResult), false);
            rTag.FieldCount = 2;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 8);

            return (InterbusResult)resp.ReturnValue;
        }

        /// <summary>
        /// AlarmStop sends number 9 with no arguments, and its result is returned without being
        /// checked.
        /// </summary>
        public InterbusResult AlarmStop()
        {
            TagInfo[] sTags = 
            {
            };
                
            object[] sInitArgs = { };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(InterbusResult), false);
            rTag.FieldCount = 2;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 9);

            return (InterbusResult)resp.ReturnValue;
        }
    }
}
