/*
 * Forwards each ITraceControllerService call to a remote service through the RemotingProxyBase it
 * derives from, and keeps no state of its own beyond what the base constructor receives. Every
 * method follows the same path. It builds one TagInfo per parameter giving its core type, marshal
 * mode and CLR type, puts the argument values in a parallel object array, and describes the return
 * value the same way. It then wraps all three in a CallMessage and passes that to Invoke with a
 * method number from 1 to 12, assigned in declaration order. The result comes back as the
 * response's ReturnValue and is cast to the declared return type.
 */
namespace Evlarel.Services.TraceController.Services
{
    using Ade.CommonRemoting;
    using Ade.CommonRemoting.Services;
    using Ade.CommonRemoting.Internal;

    /// <summary>
    /// Implements ITraceControllerService, so callers can hold the interface type; no fields are
    /// declared here, so all per-instance state lives in the base class.
    /// </summary>
    public class TraceControllerServiceProxy : RemotingProxyBase, ITraceControllerService
    {
        /// <summary>
        /// Passes the interface type and the "Evlarel" name to the base constructor and does
        /// nothing else, so every method relies on the base class being ready right after
        /// construction.
        /// </summary>
        public TraceControllerServiceProxy()
            : base(typeof(ITraceControllerService), "Evlarel")
        {

        }

        /// <summary>
        /// Zero-length tag and value arrays describe a call without arguments; in every method the
        /// two arrays have the same length, because position i of the tags describes position i of
        /// the values.
        /// </summary>
        public global::System.Boolean IsSessionDaemonAlive()
        {
            var argTags = new TagInfo[0];
            var argValues = new object[0];
            // The Boolean result is marked Copied, as is every Boolean tag in these proxies, while
            // string tags are marked SharedByRef.
            var returnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 1);
            // This is an unboxing cast, so a null ReturnValue throws NullReferenceException and a
            // boxed value of another type throws InvalidCastException; neither case quietly
            // becomes false.
            return (global::System.Boolean)responseMessage.ReturnValue;
        }
        /// <summary>
        /// Two string arguments, session then path; the message holds only these arrays and no
        /// parameter names, so argTags and argValues must keep the parameter order.
        /// </summary>
        public global::System.Boolean LoadSessionConfiguration(global::System.String session, global::System.String path)
        {
            var argTags = new TagInfo[2];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            argTags[1] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[2];
            argValues[0] = session;
            argValues[1] = path;
            var returnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 2);
            return (global::System.Boolean)responseMessage.ReturnValue;
        }
        /// <summary>
        /// An array result needs two tags: an outer one with CoreType.Array and the String[] type,
        /// and an ElementTag for each string, both SharedByRef.
        /// </summary>
        public global::System.String[] ListSessions()
        {
            var argTags = new TagInfo[0];
            var argValues = new object[0];
            var returnTag = new TagInfo(CoreType.Array, AdeMarshalType.SharedByRef, typeof(global::System.String[]), false);
                        returnTag.ElementTag = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 3);
            // Unlike the Boolean casts, this reference cast lets a null ReturnValue through as a
            // null array instead of throwing.
            return (global::System.String[])responseMessage.ReturnValue;
                    }
        /// <summary>
        /// StartSession, StopSession, DestroySession, IsSessionInSnapshotMode, IsSessionEnabled and
        /// IsSessionLoaded build the same one-string, Boolean-result message, and only the number
        /// passed to Invoke differs (4, 5, 6, 10, 11, 12). Copying one of these bodies without
        /// changing that number sends the other method's number.
        /// </summary>
        public global::System.Boolean StartSession(global::System.String session)
        {
            var argTags = new TagInfo[1];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[1];
            argValues[0] = session;
            var returnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 4);
            return (global::System.Boolean)responseMessage.ReturnValue;
        }
        public global::System.Boolean StopSession(global::System.String session)
        {
            var argTags = new TagInfo[1];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[1];
            argValues[0] = session;
            var returnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 5);
            return (global::System.Boolean)responseMessage.ReturnValue;
        }
        public global::System.Boolean DestroySession(global::System.String session)
        {
            var argTags = new TagInfo[1];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[1];
            argValues[0] = session;
            var returnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 6);
            return (global::System.Boolean)responseMessage.ReturnValue;
        }
        /// <summary>
        /// A void result still gets a tag, with CoreType.Void and typeof(void); the response is
        /// discarded, so the caller only learns whether Invoke returned or threw.
        /// </summary>
        public void LoadTracepointLib()
        {
            var argTags = new TagInfo[0];
            var argValues = new object[0];
            var returnTag = new TagInfo(CoreType.Void, AdeMarshalType.Copied, typeof(void), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            Invoke(callMessage, 7);
        }
        /// <summary>
        /// Mirrors LoadTracepointLib exactly except for the number 8 passed to Invoke.
        /// </summary>
        public void UnloadTracepointLib()
        {
            var argTags = new TagInfo[0];
            var argValues = new object[0];
            var returnTag = new TagInfo(CoreType.Void, AdeMarshalType.Copied, typeof(void), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            Invoke(callMessage, 8);
        }
        /// <summary>
        /// The single argument is a Boolean rather than a session string, so its tag is Copied and
        /// the value is stored boxed in argValues.
        /// </summary>
        public global::System.Boolean TriggerSavingTraceOutputs(global::System.Boolean stopTriggerSession)
        {
            var argTags = new TagInfo[1];
            argTags[0] = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var argValues = new object[1];
            argValues[0] = stopTriggerSession;
            var returnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 9);
            return (global::System.Boolean)responseMessage.ReturnValue;
        }
        public global::System.Boolean IsSessionInSnapshotMode(global::System.String session)
        {
            var argTags = new TagInfo[1];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[1];
            argValues[0] = session;
            var returnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 10);
            return (global::System.Boolean)responseMessage.ReturnValue;
        }
        public global::System.Boolean IsSessionEnabled(global::System.String session)
        {
            var argTags = new TagInfo[1];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[1];
            argValues[0] = session;
            var returnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 11);
            return (global::System.Boolean)responseMessage.ReturnValue;
        }
        public global::System.Boolean IsSessionLoaded(global::System.String session)
        {
            var argTags = new TagInfo[1];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[1];
            argValues[0] = session;
            var returnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 12);
            return (global::System.Boolean)responseMessage.ReturnValue;
        }
    }
}
