using System.Iec61131Lib;

namespace Evlarel.Iec.Ehmi
{
    public partial class GET_LANG_WSTRING
    {
        /// <summary>
        /// Reads the text of an input that IsAnyString accepted, a WSTRING or a STRING.
        /// </summary>
        private static unsafe void CopyStringFromAny(Any s, ref string dst)
        {
            if (Eclr.Pcos.TypeInfo.IsIecWString(s.pRuntimeTypeHandle))
                dst = ((IecWString*)s.pValue)->ToString();
            else
                IecStringEx.Copy(ref *(IecStringEx*)s.pValue, out dst);
        }
    }
}
