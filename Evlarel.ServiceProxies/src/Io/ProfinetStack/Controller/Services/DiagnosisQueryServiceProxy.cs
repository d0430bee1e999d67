/*
 * Passes one diagnosis query to a remote service and returns the matching items as an array. The
 * three arguments are described by tags in parameter order: one class and two enums. The enum tags
 * carry an ElementTag that gives a wire type but no CLR type. The result is an array of
 * DiagnosisItem, with a FieldCount of 3 per element.
 */
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Services;
using Ade.CommonRemoting.Internal;

namespace Evlarel.Io.ProfinetStack.Controller.Services
{
    public class DiagnosisQueryServiceProxy : Ade.CommonRemoting.Services.RemotingProxyBase, IDiagnosisQueryService
    {
        public DiagnosisQueryServiceProxy() : base(typeof(IDiagnosisQueryService), "Evlarel") {}

        public DiagnosisItem[] Query(DiagnosisSource source, FilterLevel filterLevel, ChannelQualifier filterSeverity)
        {
            // DiagnosisSource is declared with a FieldCount of 8. FilterLevel is given a Byte
            // element tag and ChannelQualifier a UInt32 element tag, each with a null type.
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.Class, 0, typeof(DiagnosisSource), false) { FieldCount = 8 }, 
                new TagInfo(CoreType.Enum, 0, typeof(FilterLevel), false) { ElementTag = new TagInfo(CoreType.Byte, 0, null, false) }, 
                new TagInfo(CoreType.Enum, 0, typeof(ChannelQualifier), false) { ElementTag = new TagInfo(CoreType.UInt32, 0, null, false) }, 
            };
                
            object[] sInitArgs = { source, filterLevel, filterSeverity };

            TagInfo rTag = new TagInfo(CoreType.Array, 0, typeof(DiagnosisItem[]), false);
            rTag.ElementTag = new TagInfo(CoreType.Class, 0, typeof(DiagnosisItem), false);
            rTag.ElementTag.FieldCount = 3;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 1);

            // If ReturnValue is null, the method returns null rather than throwing, because
            // casting null to an array type succeeds.
            return (DiagnosisItem[])resp.ReturnValue;
        }
    }
}
