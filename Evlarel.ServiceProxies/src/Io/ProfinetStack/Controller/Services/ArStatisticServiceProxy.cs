/*
 * Forwards reads of AR statistic values, and a reset, to a remote service. Each method builds
 * TagInfo descriptions of its parameters and return value and sends them in a CallMessage through
 * the inherited Invoke, with its own number from 1 to 4. The method then casts the ReturnValue of
 * the response. ArStatisticValue is described with a FieldCount of 5 in both places it occurs, so
 * the two descriptions must change together.
 */
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Services;
using Ade.CommonRemoting.Internal;

namespace Evlarel.Io.ProfinetStack.Controller.Services
{
    public class ArStatisticServiceProxy : Ade.CommonRemoting.Services.RemotingProxyBase, IArStatisticService
    {
        /// <summary>
        /// The interface type and the "Evlarel" name passed to the base identify the remote service, so
        /// both must match the server side.
        /// </summary>
        public ArStatisticServiceProxy() : base(typeof(IArStatisticService), "Evlarel") {}

        /// <summary>
        /// Read looks up one value by stationName. The string tag uses AdeMarshalType.Object where
        /// the numeric tags in this codebase use 0.
        /// </summary>
        public ArStatisticValue Read(string stationName)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.String, AdeMarshalType.Object, typeof(String), false), 
            };
                
            object[] sInitArgs = { stationName };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(ArStatisticValue), false);
            rTag.FieldCount = 5;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 1);

            return (ArStatisticValue)resp.ReturnValue;
        }

        public ArStatisticValue[] ReadChanges()
        {
            TagInfo[] sTags = 
            {
            };
                
            object[] sInitArgs = { };

            // ReadChanges returns an array. Its element type is given through ElementTag rather
            // than in the array tag itself.
            TagInfo rTag = new TagInfo(CoreType.Array, 0, typeof(ArStatisticValue[]), false);
            rTag.ElementTag = new TagInfo(CoreType.Class, 0, typeof(ArStatisticValue), false);
            rTag.ElementTag.FieldCount = 5;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 2);

            return (ArStatisticValue[])resp.ReturnValue;
        }

        public uint ReadMissedFramesGlobal()
        {
            TagInfo[] sTags = 
            {
            };
                
            object[] sInitArgs = { };

            TagInfo rTag = new TagInfo(CoreType.UInt32, 0, typeof(UInt32), false);

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 3);

            // The uint cast unboxes, so the response must hold a boxed UInt32. A null or
            // differently typed value throws.
            return (uint)resp.ReturnValue;
        }

        public void Reset()
        {
            TagInfo[] sTags = 
            {
            };
                
            object[] sInitArgs = { };

            // For Reset, a Void return tag with typeof(void) is declared, and the response from
            // Invoke is ignored.
            TagInfo rTag = new TagInfo(CoreType.Void, 0, typeof(void), false);

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            Invoke(call, 4);
        }
    }
}
