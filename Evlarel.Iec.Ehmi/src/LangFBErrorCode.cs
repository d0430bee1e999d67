namespace Evlarel.Iec.Ehmi
{
    /// <summary>
    /// Defines all specific errors encountered in GET_LANG_WSTRING.
    /// </summary>
    public enum LangFBErrorCode
    {
        /// <summary>
        /// LANG_CODE is not a string type.
        /// </summary>
        LangCodeInvalidType = 20,
        /// <summary>
        /// STRING_NAME is not a string type.
        /// </summary>
        StringIdInvalidType = 21,
    }
}
