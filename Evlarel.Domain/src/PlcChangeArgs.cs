namespace Evlarel
{
    using System;

    /// <summary>
    /// Provides additional information for the event LoadPlc of <see cref="EvlarelDomain"/>.
    /// </summary>
    public class PlcChangeArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlcChangeArgs"/> class.
        /// </summary>
        /// <param name="isChanging">Value indicating whether the PLC is changing and values should remain unchanged.</param>
        public PlcChangeArgs(bool isChanging)
        {
            // Fixed at construction. The private setter keeps the value from changing after the
            // args reach subscribers.
            this.IsChanging = isChanging;
        }

        /// <summary>
        /// Gets a value indicating whether the PLC is changing and values should remain unchanged.
        /// </summary>
        public bool IsChanging { get; private set; }

        /// <summary>
        /// Retrieves whether the PLC is changing from the respective event args.
        /// </summary>
        /// <param name="e">The event args to retrieve the value from.</param>
        /// <returns>True, if the PLC is changing and values should therefore remain unchanged; false, if values might be adopted from the fieldbus.</returns>
        public static bool GetIsChanging(EventArgs e)
        {
            // Defaults to false, so null, EventArgs.Empty or any other args type all read as "not
            // changing".
            bool result = false;
            // The as cast yields null rather than throwing for a foreign args type. One handler
            // can therefore serve events that pass different args.
            PlcChangeArgs args = (e as PlcChangeArgs);
            if (args != null)
            {
                result = args.IsChanging;
            }

            return result;
        }
    }
}
