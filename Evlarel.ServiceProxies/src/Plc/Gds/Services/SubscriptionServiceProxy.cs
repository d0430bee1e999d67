/*
 * Manages data subscriptions held by a remote service. The create methods return a uint, and every
 * other method takes a uint subscriptionId as its first argument. That id is used to add or remove
 * variables by name, to start, change or stop sampling, to read values, records and variable
 * descriptions, and to delete the subscription. Each method builds TagInfo descriptions and
 * argument values, wraps them in a CallMessage and passes it to the base Invoke with its own index
 * from 1 to 15. Most calls report their outcome as a DataAccessError. The read and info calls also
 * hand back data through an out parameter, taken from the response's OutArgs at that parameter's
 * position.
 */
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;


namespace Evlarel.Plc.Gds.Services
{
    public class SubscriptionServiceProxy : RemotingProxyBase, ISubscriptionService
    {

        /// <summary>
        /// The interface type and the "Evlarel" name passed to the base decide which remote service the
        /// indices refer to.
        /// </summary>
        public SubscriptionServiceProxy()
            : base(typeof(ISubscriptionService), "Evlarel")
        {}

        #region InvokeMembers
        public uint CreateSubscription(SubscriptionKind kind)
        {
            // SubscriptionKind is tagged as ENUM with an INT element, the same shape as PlcInfoId.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.ENUM,AdeMarshalType.Default,typeof(SubscriptionKind),false)};
			inArgsTags[0].ElementTag = new TagInfo(CoreType.INT,AdeMarshalType.Default,null,false);
			object[] inArgs = new object[]{kind};
            TagInfo returnValueTag = new TagInfo(CoreType.UINT, AdeMarshalType.Default, typeof(uint), false);
            CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 1);
            // The unboxing cast throws if the response carries null or anything other than a boxed
            // uint.
            return (uint)responseMessage.ReturnValue;
        }
        
        public uint CreateRecordingSubscription(ushort recordCount)
        {
            // recordCount is tagged USHORT, so by its type it ranges from 0 to 65535.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.USHORT,AdeMarshalType.Default,typeof(ushort),false)};
			object[] inArgs = new object[]{recordCount};
            TagInfo returnValueTag = new TagInfo(CoreType.UINT, AdeMarshalType.Default, typeof(uint), false);
            CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 2);
            return (uint)responseMessage.ReturnValue;
        }
        
        public DataAccessError AddVariable(uint subscriptionId, string variableName)
        {
            // The id uses the Default marshal type, while the string is tagged STRING with the
            // VARYING marshal type.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.STRING,AdeMarshalType.VARYING,typeof(string),false)};
			object[] inArgs = new object[]{subscriptionId, variableName};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            // DataAccessError gets a BYTE element tag. Every method below that returns it, singly
            // or as an array element, uses the same BYTE shape.
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 3);
            return (DataAccessError)responseMessage.ReturnValue;
        }
        
        public DataAccessError[] AddVariables(uint subscriptionId, string[] variableNames)
        {
            // The name array and its STRING element tag are both VARYING, matching the single-name
            // tag in AddVariable.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.ARRAY,AdeMarshalType.VARYING,typeof(string[]),false)};
			inArgsTags[1].ElementTag = new TagInfo(CoreType.STRING,AdeMarshalType.VARYING,typeof(string),false);
			object[] inArgs = new object[]{subscriptionId, variableNames};
            // The reply is an ARRAY of ENUM whose element is BYTE, so the enum sits two ElementTag
            // levels down.
            TagInfo returnValueTag = new TagInfo(CoreType.ARRAY, AdeMarshalType.Default, typeof(DataAccessError[]), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.ENUM,AdeMarshalType.Default,typeof(DataAccessError),false);
			returnValueTag.ElementTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 4);
            return (DataAccessError[])responseMessage.ReturnValue;
        }
        
        public DataAccessError RemoveVariable(uint subscriptionId, string variableName)
        {
            // The tags match AddVariable, so only index 5 versus 3 separates removal from
            // addition.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.STRING,AdeMarshalType.VARYING,typeof(string),false)};
			object[] inArgs = new object[]{subscriptionId, variableName};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 5);
            return (DataAccessError)responseMessage.ReturnValue;
        }

        public DataAccessError Subscribe(uint subscriptionId, ulong sampleRate)
        {
            // sampleRate is tagged ULONG. Subscribe and Resubscribe build identical tags and
            // values and differ only in index, 6 versus 7.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.ULONG,AdeMarshalType.Default,typeof(ulong),false)};
			object[] inArgs = new object[]{subscriptionId, sampleRate};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 6);
            return (DataAccessError)responseMessage.ReturnValue;
        }

        public DataAccessError Resubscribe(uint subscriptionId, ulong sampleRate)
        {
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.ULONG,AdeMarshalType.Default,typeof(ulong),false)};
			object[] inArgs = new object[]{subscriptionId, sampleRate};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 7);
            return (DataAccessError)responseMessage.ReturnValue;
        }

        public DataAccessError Unsubscribe(uint subscriptionId)
        {
            // Unsubscribe and DeleteSubscription send the same single uint tag and differ only in
            // index, 8 versus 9.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false)};
			object[] inArgs = new object[]{subscriptionId};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 8);
            return (DataAccessError)responseMessage.ReturnValue;
        }
        
        public DataAccessError DeleteSubscription(uint subscriptionId)
        {
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false)};
			object[] inArgs = new object[]{subscriptionId};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 9);
            return (DataAccessError)responseMessage.ReturnValue;
        }
        
        public DataAccessError GetVariableInfos(uint subscriptionId, out VariableInfo[] variableInfo)
        {
            // The final constructor flag is true only for tags of out-parameter slots in this
            // class. Here it marks the VariableInfo[] slot at position 1 as a value to be returned
            // rather than sent.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.ARRAY,AdeMarshalType.Default,typeof(VariableInfo[]),true)};
			// Each VariableInfo element is tagged VARSTRUCT with FieldCount 2.
			// GetTimeStampedVariableInfos and GetRecordInfos set the same struct tag.
			inArgsTags[1].ElementTag = new TagInfo(CoreType.VARSTRUCT,AdeMarshalType.Default,typeof(VariableInfo),false);
			inArgsTags[1].ElementTag.FieldCount = 2;
			// The null placeholder keeps inArgs aligned by position with inArgsTags, so the out
			// slot still has an index.
			object[] inArgs = new object[]{subscriptionId, null};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 10);
            // OutArgs is cast to object[] and read at the out slot's index. For inArgs
            // {subscriptionId, null} that is [1]. A non-array OutArgs throws InvalidCastException.
            variableInfo = (VariableInfo[])((object[])responseMessage.OutArgs)[1];
            return (DataAccessError)responseMessage.ReturnValue;
        }
        
        public DataAccessError GetTimeStampedVariableInfos(uint subscriptionId, out VariableInfo[] variableInfo)
        {
            // The tags are identical to GetVariableInfos. Only index 11 makes this the
            // time-stamped variant.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.ARRAY,AdeMarshalType.Default,typeof(VariableInfo[]),true)};
			inArgsTags[1].ElementTag = new TagInfo(CoreType.VARSTRUCT,AdeMarshalType.Default,typeof(VariableInfo),false);
			inArgsTags[1].ElementTag.FieldCount = 2;
			object[] inArgs = new object[]{subscriptionId, null};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 11);
            variableInfo = (VariableInfo[])((object[])responseMessage.OutArgs)[1];
            return (DataAccessError)responseMessage.ReturnValue;
        }
        
        public DataAccessError GetRecordInfos(uint subscriptionId, out VariableInfo[][] recordInfos)
        {
            // The jagged VariableInfo[][] needs three tag levels: outer ARRAY, inner ARRAY, then
            // the VARSTRUCT whose FieldCount of 2 is set at the deepest level.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.ARRAY,AdeMarshalType.Default,typeof(VariableInfo[][]),true)};
			inArgsTags[1].ElementTag = new TagInfo(CoreType.ARRAY,AdeMarshalType.Default,typeof(VariableInfo[]),false);
			inArgsTags[1].ElementTag.ElementTag = new TagInfo(CoreType.VARSTRUCT,AdeMarshalType.Default,typeof(VariableInfo),false);
			inArgsTags[1].ElementTag.ElementTag.FieldCount = 2;
			object[] inArgs = new object[]{subscriptionId, null};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 12);
            // The out array again sits at position 1, behind subscriptionId.
            recordInfos = (VariableInfo[][])((object[])responseMessage.OutArgs)[1];
            return (DataAccessError)responseMessage.ReturnValue;
        }

        public DataAccessError ReadValues(uint subscriptionId, out object[] values)
        {
            // The out array and its VARANY elements are both VARYING, so each returned value may
            // carry its own type.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.ARRAY,AdeMarshalType.VARYING,typeof(object[]),true)};
			inArgsTags[1].ElementTag = new TagInfo(CoreType.VARANY,AdeMarshalType.VARYING,typeof(object),false);
			object[] inArgs = new object[]{subscriptionId, null};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 13);
            // The values are taken from OutArgs[1], the slot that was sent as null. The return
            // code is read separately from ReturnValue.
            values = (object[])((object[])responseMessage.OutArgs)[1];
            return (DataAccessError)responseMessage.ReturnValue;
        }
        
        public DataAccessError ReadTimeStampedValues(uint subscriptionId, out object[] values)
        {
            // The tags are the same as in ReadValues. Index 14 selects the time-stamped form.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.ARRAY,AdeMarshalType.VARYING,typeof(object[]),true)};
			inArgsTags[1].ElementTag = new TagInfo(CoreType.VARANY,AdeMarshalType.VARYING,typeof(object),false);
			object[] inArgs = new object[]{subscriptionId, null};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 14);
            values = (object[])((object[])responseMessage.OutArgs)[1];
            return (DataAccessError)responseMessage.ReturnValue;
        }

        public DataAccessError ReadRecords(uint subscriptionId, ushort count, out object[] records)
        {
            // Three slots: the id, a USHORT count, then the out array. The count pushes the out
            // slot to position 2.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.UINT,AdeMarshalType.Default,typeof(uint),false),new TagInfo(CoreType.USHORT,AdeMarshalType.Default,typeof(ushort),false),new TagInfo(CoreType.ARRAY,AdeMarshalType.VARYING,typeof(object[]),true)};
			inArgsTags[2].ElementTag = new TagInfo(CoreType.VARANY,AdeMarshalType.VARYING,typeof(object),false);
			object[] inArgs = new object[]{subscriptionId, count, null};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(DataAccessError), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 15);
            // With inArgs {subscriptionId, count, null}, the records are read from OutArgs[2];
            // index 1 would be the count's slot. Any change to the argument order must move this
            // index with it.
            records = (object[])((object[])responseMessage.OutArgs)[2];
            return (DataAccessError)responseMessage.ReturnValue;
        }

        #endregion
    }

} // Evlarel.Plc.Gds.Services
