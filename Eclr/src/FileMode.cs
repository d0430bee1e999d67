using System;

namespace Eclr
{
    /// <remarks>
    /// Use 'System.IO.FileMode' instead.
    /// </remarks>
    [Managed]
    [Obsolete("Use 'System.IO.FileMode' instead")]
    public enum FileMode : ushort
    {
        /// <summary>
        /// The ushort values must stay as listed. The System.IO replacements are separate types and
        /// are not cast to these.
        /// </summary>
        Create = 0,
        Open = 1
    }

    /// <remarks>
    /// Use 'System.IO.SeekOrigin' instead.
    /// </remarks>
    [Managed]
    [Obsolete("Use 'System.IO.SeekOrigin' instead")]
    public enum FileSeekOrigin : ushort
    {
        Begin = 0, //SEEK_SET
        Current = 1, //SEEK_CUR
        End = 2 // SEEK_END
    }
}
