using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Services;
using Ade.CommonRemoting.Internal;

namespace Evlarel.Io.Interbus.Services
{
    /// <summary>
    /// Client proxy for the fieldbus parameter-channel service. The communication reference picks
    /// the channel in every call.
    /// </summary>
    public class PcpServiceProxy : RemotingProxyBase, IPcpService
    {
        public PcpServiceProxy() : base(typeof(IPcpService), "Evlarel") { }

		/// <summary>
		/// Opens a session on the given communication reference. The result structure is described
		/// with four fields.
		/// </summary>
		public InitiateResult PcpInitiate(byte communicationReference)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[1];
			requestStaticResult[0] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[1];
			requestInArgs[0] = communicationReference;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(InitiateResult), false);
			responseStaticReturn.FieldCount = 4;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 1);

			// Retrive values from the response message
			return (InitiateResult)response.ReturnValue;
		}

		/// <summary>
		/// Sends an abort and returns nothing. The Void response tag tells the call message to
		/// expect no return value.
		/// </summary>
		public void PcpAbort(byte communicationReference, byte reasonCode, byte[] abortDetail)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[3];
			requestStaticResult[0] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);
			requestStaticResult[1] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);
			// The abort detail is an input byte array and is sent along with the reason code.
			requestStaticResult[2] = new TagInfo(CoreType.Array, AdeMarshalType.Undefined, typeof(byte[]), false);
			requestStaticResult[2].ElementTag = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[3];
			requestInArgs[0] = communicationReference;
			requestInArgs[1] = reasonCode;
			requestInArgs[2] = abortDetail;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Void, AdeMarshalType.Undefined, typeof(void), false);

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			// The response is ignored because there is no return value or out parameter.
			Invoke(requestMessage, 2);
		}

		/// <summary>
		/// The invokeId is passed through with the request next to the communication reference.
		/// </summary>
		public IdentifyResult PcpIdentify(byte communicationReference, byte invokeId)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[2];
			requestStaticResult[0] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);
			requestStaticResult[1] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[2];
			requestInArgs[0] = communicationReference;
			requestInArgs[1] = invokeId;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(IdentifyResult), false);
			// IdentifyResult and StatusResult are both described with five fields. Each count must
			// match its own structure.
			responseStaticReturn.FieldCount = 5;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 3);

			// Retrive values from the response message
			return (IdentifyResult)response.ReturnValue;
		}

		public StatusResult PcpStatus(byte communicationReference, byte invokeId)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[2];
			requestStaticResult[0] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);
			requestStaticResult[1] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[2];
			requestInArgs[0] = communicationReference;
			requestInArgs[1] = invokeId;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(StatusResult), false);
			responseStaticReturn.FieldCount = 5;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 4);

			// Retrive values from the response message
			return (StatusResult)response.ReturnValue;
		}

		/// <summary>
		/// Reads one object selected by pcpObject. The data comes back through the out parameter at
		/// slot 3.
		/// </summary>
		public InterbusResult PcpRead(byte communicationReference, byte invokeId, ObjectAddress pcpObject, out byte[] data)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[4];
			requestStaticResult[0] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);
			requestStaticResult[1] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);
			requestStaticResult[2] = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(ObjectAddress), false);
			// ObjectAddress is marshalled as a structure with two fields.
			requestStaticResult[2].FieldCount = 2;
			// Out slot: the request leaves index 3 null and the same index is read from the
			// response.
			requestStaticResult[3] = new TagInfo(CoreType.Array, AdeMarshalType.Undefined, typeof(byte[]), true);
			requestStaticResult[3].ElementTag = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[4];
			requestInArgs[0] = communicationReference;
			requestInArgs[1] = invokeId;
			requestInArgs[2] = pcpObject;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(InterbusResult), false);
			// InterbusResult is described with two fields. Read and write both use this layout.
			responseStaticReturn.FieldCount = 2;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 5);

			// Retrive values from the response message
			data = (byte[])((object[])response.OutArgs)[3];
			return (InterbusResult)response.ReturnValue;
		}

		public InterbusResult PcpWrite(byte communicationReference, byte invokeId, ObjectAddress pcpObject, byte[] data)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[4];
			requestStaticResult[0] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);
			requestStaticResult[1] = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);
			requestStaticResult[2] = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(ObjectAddress), false);
			requestStaticResult[2].FieldCount = 2;
			// For write the byte array is an input, so its out flag is false.
			requestStaticResult[3] = new TagInfo(CoreType.Array, AdeMarshalType.Undefined, typeof(byte[]), false);
			requestStaticResult[3].ElementTag = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[4];
			requestInArgs[0] = communicationReference;
			requestInArgs[1] = invokeId;
			requestInArgs[2] = pcpObject;
			requestInArgs[3] = data;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(InterbusResult), false);
			responseStaticReturn.FieldCount = 2;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			// Method number 6 is the last in this service, following read (5).
			ResponseMessage response = Invoke(requestMessage, 6);

			// Retrive values from the response message
			return (InterbusResult)response.ReturnValue;
		}
    }
}
