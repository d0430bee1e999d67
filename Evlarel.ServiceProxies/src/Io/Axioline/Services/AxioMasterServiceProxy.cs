using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Services;
using Ade.CommonRemoting.Internal;

namespace Evlarel.Io.Axioline.Services
{
    /// <summary>
    /// Client proxy for the bus master service. Method numbers 1 to 7 follow the order of the
    /// methods in this class.
    /// </summary>
    public class AxioMasterServiceProxy : RemotingProxyBase, IAxioMasterService
    {
        public AxioMasterServiceProxy() : base(typeof(IAxioMasterService), "Evlarel") { }

		/// <summary>
		/// Exchanges one array of 16-bit words for another. The ushort return is passed through
		/// unchanged.
		/// </summary>
		public ushort AxioControl(ushort[] inData, out ushort[] outData)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[2];
			requestStaticResult[0] = new TagInfo(CoreType.Array, AdeMarshalType.Undefined, typeof(ushort[]), false);
			requestStaticResult[0].ElementTag = new TagInfo(CoreType.Uint16, AdeMarshalType.Undefined, typeof(ushort), false);
			// Marked as out, so outData is read from response slot 1 and nothing is sent for it.
			requestStaticResult[1] = new TagInfo(CoreType.Array, AdeMarshalType.Undefined, typeof(ushort[]), true);
			requestStaticResult[1].ElementTag = new TagInfo(CoreType.Uint16, AdeMarshalType.Undefined, typeof(ushort), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[2];
			requestInArgs[0] = inData;
			// The return value is a plain 16-bit value, so no FieldCount is needed, unlike the
			// structure results.
			TagInfo responseStaticReturn = new TagInfo(CoreType.Uint16, AdeMarshalType.Undefined, typeof(ushort), false);

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 1);

			// Retrive values from the response message
			outData = (ushort[])((object[])response.OutArgs)[1];
			return (ushort)response.ReturnValue;
		}

		public AxioResult CreateConfiguration(ushort frameReference)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[1];
			requestStaticResult[0] = new TagInfo(CoreType.Uint16, AdeMarshalType.Undefined, typeof(ushort), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[1];
			requestInArgs[0] = frameReference;
			// Every configuration call returns an AxioResult described with three fields. That
			// count must stay in step with the structure.
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(AxioResult), false);
			responseStaticReturn.FieldCount = 3;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 2);

			// Retrive values from the response message
			return (AxioResult)response.ReturnValue;
		}

		/// <summary>
		/// Reads the device list for one frame reference. The array length comes from the remote
		/// side.
		/// </summary>
		public AxioResult ReadConfiguration(ushort frameReference, out AxioDeviceConfiguration[] configuration)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[2];
			requestStaticResult[0] = new TagInfo(CoreType.Uint16, AdeMarshalType.Undefined, typeof(ushort), false);
			// Out array of structures. The element tag needs its own FieldCount because each
			// element is marshalled as a structure.
			requestStaticResult[1] = new TagInfo(CoreType.Array, AdeMarshalType.Undefined, typeof(AxioDeviceConfiguration[]), true);
			requestStaticResult[1].ElementTag = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(AxioDeviceConfiguration), false);
			requestStaticResult[1].ElementTag.FieldCount = 3;

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[2];
			requestInArgs[0] = frameReference;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(AxioResult), false);
			responseStaticReturn.FieldCount = 3;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 3);

			// Retrive values from the response message
			configuration = (AxioDeviceConfiguration[])((object[])response.OutArgs)[1];
			return (AxioResult)response.ReturnValue;
		}

		/// <summary>
		/// Sends the device list for a frame reference. The element layout must match the one
		/// ReadConfiguration uses.
		/// </summary>
		public AxioResult WriteConfiguration(ushort frameReference, AxioDeviceConfiguration[] configuration)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[2];
			requestStaticResult[0] = new TagInfo(CoreType.Uint16, AdeMarshalType.Undefined, typeof(ushort), false);
			requestStaticResult[1] = new TagInfo(CoreType.Array, AdeMarshalType.Undefined, typeof(AxioDeviceConfiguration[]), false);
			requestStaticResult[1].ElementTag = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(AxioDeviceConfiguration), false);
			requestStaticResult[1].ElementTag.FieldCount = 3;

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[2];
			requestInArgs[0] = frameReference;
			// The array goes out as it is. An empty array still takes up the slot.
			requestInArgs[1] = configuration;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(AxioResult), false);
			responseStaticReturn.FieldCount = 3;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 4);

			// Retrive values from the response message
			return (AxioResult)response.ReturnValue;
		}

		/// <summary>
		/// Method number 5, placed between write (4) and deactivate (6).
		/// </summary>
		public AxioResult ActivateConfiguration(ushort frameReference)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[1];
			requestStaticResult[0] = new TagInfo(CoreType.Uint16, AdeMarshalType.Undefined, typeof(ushort), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[1];
			requestInArgs[0] = frameReference;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(AxioResult), false);
			responseStaticReturn.FieldCount = 3;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 5);

			// Retrive values from the response message
			return (AxioResult)response.ReturnValue;
		}

		public AxioResult DeactivateConfiguration(ushort frameReference)
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[1];
			requestStaticResult[0] = new TagInfo(CoreType.Uint16, AdeMarshalType.Undefined, typeof(ushort), false);

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[1];
			requestInArgs[0] = frameReference;
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(AxioResult), false);
			responseStaticReturn.FieldCount = 3;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			ResponseMessage response = Invoke(requestMessage, 6);

			// Retrive values from the response message
			return (AxioResult)response.ReturnValue;
		}

		/// <summary>
		/// Takes no parameters, so both the tag array and the argument array are empty but still
		/// passed to the call message.
		/// </summary>
		public AxioResult ResetMaster()
		{
			// Setup of the generated static half of the request message for this method
			TagInfo[] requestStaticResult = new TagInfo[0];

			// Setup of the known tag values used in this message
			object[] requestInArgs = new object[0];
			TagInfo responseStaticReturn = new TagInfo(CoreType.Structure, AdeMarshalType.Undefined, typeof(AxioResult), false);
			responseStaticReturn.FieldCount = 3;

			// Create and send message
			CallMessage requestMessage = new CallMessage(requestStaticResult, requestInArgs, responseStaticReturn);
			// Method number 7 is the last in this service.
			ResponseMessage response = Invoke(requestMessage, 7);

			// Retrive values from the response message
			return (AxioResult)response.ReturnValue;
		}
    }
}
