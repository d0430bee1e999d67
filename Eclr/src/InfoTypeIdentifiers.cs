namespace Eclr
{
    /// <summary>
    /// Specifies the type of post run-time information that follows the last loaded executable image.
    /// </summary>
    [Managed]
    public enum InfoTypeIdentifiers : ushort
    {
        /// <summary>
        /// No information available.
        /// </summary>
        NoInfoAvailable = 0,

        /// <summary>
        /// A UTF-8 no escape string.
        /// </summary>
        InfoString = 257,

        /// <summary>
        /// Two UTF-8 no escape strings.
        /// </summary>
        Info2Strings = 259
    }
}
