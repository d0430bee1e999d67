using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Services;
using Ade.CommonRemoting.Internal;

namespace Evlarel.Io.Axioline.Services
{
    /// <summary>
    /// Client proxy for the acyclic device-parameter service. Each method packs its arguments into
    /// a tagged call message and passes it to Invoke with a fixed method number.
    /// </summary>
    public class AcyclicCommunicationServiceProxy : RemotingProxyBase, IAcyclicCommunicationService
    {
        public AcyclicCommunicationServiceProxy() : base(typeof(IAcyclicCommunicationService), "Evlarel") { }

		public PdiResult PdiRead(PdiParam pdiParam, out byte[] data)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[2];
			// The tag array describes every parameter slot in declaration order, out parameters
			// included, so its length and order must match the remote signature.
			requestStaticResult[0] = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(PdiParam), false);
			// FieldCount has to equal the number of fields the remote side expects in the
			// structure, or the parameter will not be marshalled correctly.
			requestStaticResult[0].FieldCount = 4;
			// The final flag is true only for the out parameter. This slot describes data coming
			// back and nothing is sent in it.
			requestStaticResult[1] = new TagInfo(CoreType.Array, AdeMarshalType.Undefined, typeof(byte[]), true);
			requestStaticResult[1].ElementTag = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[2];
			// Slot 1 stays null because it belongs to the out parameter and is filled from the
			// response.
			requestInArgs[0] = pdiParam;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(PdiResult), false);
			responseStaticReturn.FieldCount = 3;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			// The number 1 picks the remote method. Numbers follow interface order, so reordering
			// methods breaks the mapping.
			ResponseMessage response = Invoke(requestMessage, 1);

			// Retrive values from the response message
			data = (byte[])((object[])response.OutArgs)[1];
			return (PdiResult)response.ReturnValue;
		}

		public PdiResult PdiWrite(PdiParam pdiParam, byte[] data)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[2];
			requestStaticResult[0] = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(PdiParam), false);
			requestStaticResult[0].FieldCount = 4;
			// Here the array is an input, so its out flag is false and its contents are sent.
			requestStaticResult[1] = new TagInfo(CoreType.Array, AdeMarshalType.Undefined, typeof(byte[]), false);
			requestStaticResult[1].ElementTag = new TagInfo(CoreType.Uint8, AdeMarshalType.Undefined, typeof(byte), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[2];
			requestInArgs[0] = pdiParam;
			requestInArgs[1] = data;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(PdiResult), false);
			responseStaticReturn.FieldCount = 3;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 2);

			// Retrive values from the response message
			return (PdiResult)response.ReturnValue;
		}
    }
}
