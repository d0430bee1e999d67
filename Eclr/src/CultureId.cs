namespace Eclr
{
    public enum CultureId
    {
        /// <summary>
        /// CultureId: 127 Invariant Invariant Culture 
        /// </summary>
        Invariant = 0x7F,

        /// <summary>
        /// CultureId: 7 de de Deutsch 
        /// </summary>
        De = 0x7,

        /// <summary>
        /// CultureId: 1031 de-DE Deutsch (Deutschland) 
        /// </summary>
        DeDE = 0x407,

        /// <summary>
        /// CultureId: 9 en en English 
        /// </summary>
        En = 9,

        /// <summary>
        /// CultureId: 1033 en-US English (United States) 
        /// </summary>
        EnUS = 0x409,

        /// <summary>
        /// CultureId: 2057 en-GB  
        /// </summary>
        EnGB = 0x809
    }
}
