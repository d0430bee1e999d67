namespace Evlarel
{
    using System;

    /// <summary>
    /// Provides additional information for the event StartPlc of <see cref="EvlarelDomain"/>.
    /// </summary>
    public class PlcStartArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlcStartArgs"/> class.
        /// </summary>
        /// <param name="startKind">The kind of PLC start.</param>
        public PlcStartArgs(int startKind)
        {
            // Stored as given with no range check. Subscribers must handle any int value.
            this.StartKind = startKind;
        }

        /// <summary>
        /// Gets the kind of PLC start.
        /// </summary>
        public int StartKind { get; private set; }
    }
}
