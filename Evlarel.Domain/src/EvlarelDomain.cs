/*
 * Keeps one shared set of seven PLC lifecycle events and raises them on request. Subscribers
 * attach and detach through event accessors that update the delegate fields with a lock-free
 * compare-and-swap loop, so no lock is taken. The static methods marked [Export] each raise one
 * event on the single instance, with a PlcChangeArgs, a PlcStartArgs, EventArgs.Empty or null as
 * the arguments. They turn any exception from a subscriber into a Fatal log entry and a false
 * result, and return true otherwise, including when nobody is subscribed. The only state shared
 * between the accessors and the raising methods is the delegate fields of that one instance.
 */
namespace Evlarel
{
    using System;
    using System.Threading;
    using Eclr;

    /// <summary>
    /// Provides the lifecycle events of the PLC.
    /// </summary>
    public class EvlarelDomain : IDcgFixedTypeLayout
    {
        /// <summary>
        /// Each of these seven fields holds the multicast delegate for one event, and null means it
        /// has no subscribers. They are written only by the compare-and-swap loops in the matching
        /// add and remove accessors, and read by the matching On* method.
        /// </summary>
        private EventHandler loadPlc;
        private EventHandler setupPlc;
        private EventHandler startPlc;
        private EventHandler stopPlc;
        private EventHandler resetPlc;
        private EventHandler unloadPlc;
        private EventHandler initExceptionTask;

        /// <summary>
        /// Assigned once in the static constructor. The instance constructor is private and the
        /// shown code creates no other instance, so every On* method and every caller of Instance
        /// works on this same object.
        /// </summary>
        private static readonly EvlarelDomain instance;
        private EventArgs dummyEventArgs;

        /// <summary>
        /// The runtime runs this before the first use of Instance or of any static method, so
        /// instance is already set whenever an On* method reads its fields.
        /// </summary>
        static EvlarelDomain()
        {
            instance = new EvlarelDomain();
        }

        private EvlarelDomain()
        {
            this.dummyEventArgs = new EventArgs();
        }

        /// <summary>
        /// Gets the single EvlarelDomain instance.
        /// </summary>
        public static EvlarelDomain Instance
        {
            get
            {
                return EvlarelDomain.instance;
            }
        }

        /// <summary>
        /// The accessors here work exactly like those of the other events, and OnLoadPlc still
        /// invokes whatever is attached whenever it is called.
        /// </summary>
        [Obsolete("Do not use this event. This is not fired any more and will be removed in future.")]
        public event EventHandler LoadPlc
        {
            add
            {
                // Lock-free add: take a snapshot, build the combined delegate from it, then
                // install it only if the field still holds the snapshot. CompareExchange returns
                // what the field actually held. If that differs, another thread changed the field
                // in between, and the loop retries with the newer value. For example, if threads
                // adding A and B both start from null, one installs A. The other then sees A
                // instead of null, combines again and installs A+B, so neither handler is lost.
                var handler = this.loadPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    // Delegate.Combine builds a new delegate and leaves assumedHandler unchanged,
                    // because delegates are immutable. Combining null with value gives value
                    // itself, which makes the first subscriber work.
                    EventHandler combinedHandler = (EventHandler)Delegate.Combine(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.loadPlc, combinedHandler, assumedHandler);
                    // The casts to object force a reference comparison. The delegate == operator
                    // compares invocation lists, so two distinct but equal lists could end the
                    // loop even though the swap did not happen.
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }

            remove
            {
                // Removal uses the same retry loop as add. Delegate.Remove drops the last
                // occurrence of value, so removing A from A,B,A leaves A,B. A value that is not in
                // the list gives back the same list, and the swap still succeeds. Removing the
                // only handler gives null.
                var handler = this.loadPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Remove(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.loadPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same compare-and-swap add and remove pattern as LoadPlc, applied to the setupPlc field.
        /// </summary>
        public event EventHandler SetupPlc
        {
            add
            {
                var handler = this.setupPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Combine(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.setupPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }

            remove
            {
                var handler = this.setupPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Remove(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.setupPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern on startPlc. Its subscribers receive a PlcStartArgs instead of a
        /// PlcChangeArgs.
        /// </summary>
        public event EventHandler StartPlc
        {
            add
            {
                var handler = this.startPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Combine(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.startPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }

            remove
            {
                var handler = this.startPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Remove(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.startPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern on stopPlc. OnStopPlc raises it with EventArgs.Empty, so there is no start
        /// kind or changing flag.
        /// </summary>
        public event EventHandler StopPlc
        {
            add
            {
                var handler = this.stopPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Combine(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.stopPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }

            remove
            {
                var handler = this.stopPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Remove(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.stopPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern on resetPlc, raised by OnResetPlc with a PlcChangeArgs.
        /// </summary>
        public event EventHandler ResetPlc
        {
            add
            {
                var handler = this.resetPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Combine(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.resetPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }

            remove
            {
                var handler = this.resetPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Remove(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.resetPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Accessors identical to the other events. OnUnloadPlc still invokes whatever is attached
        /// here whenever it is called.
        /// </summary>
        [Obsolete("Do not use this event. This is not fired any more and will be removed in future.")]
        public event EventHandler UnloadPlc
        {
            add
            {
                var handler = this.unloadPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Combine(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.unloadPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }

            remove
            {
                var handler = this.unloadPlc;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Remove(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.unloadPlc, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern on initExceptionTask. OnInitExceptionTask raises it with null event
        /// arguments.
        /// </summary>
        public event EventHandler InitExceptionTask
        {
            add
            {
                var handler = this.initExceptionTask;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Combine(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.initExceptionTask, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }

            remove
            {
                var handler = this.initExceptionTask;
                while (true)
                {
                    EventHandler assumedHandler = handler;
                    EventHandler combinedHandler = (EventHandler)Delegate.Remove(assumedHandler, value);
                    handler = Interlocked.CompareExchange<EventHandler>(ref this.initExceptionTask, combinedHandler, assumedHandler);
                    if ((object)handler == (object)assumedHandler)
                    {
                        break;
                    }
                }
            }
        }

        [Export]
        [Obsolete("Do not use this event handler. This is not executed any more and will be removed in future.")]
        internal static bool OnLoadPlc(bool isChanging)
        {
            // The handlers of a multicast delegate run in the order they were added. If one
            // throws, the handlers after it do not run, and the exception lands in the catch
            // below.
            try
            {
                // The field is read twice, once for the null check and once for the call. A remove
                // on another thread between the two reads leaves it null, and ?. skips the call then.
                if (instance.loadPlc != null)
                {
                    instance.loadPlc?.Invoke(instance, new PlcChangeArgs(isChanging));
                }
            }
            catch (Exception ex)
            {
                // The whole exception text goes to the Fatal log. The false result is the only
                // failure signal the caller gets, because the exception is not rethrown.
                Log.Fatal("Could not load Plc of EvlarelDomain: {0}", ex.ToString());
                return false;
            }

            // Also reached when no handler is attached, so true means nothing failed, not that
            // anyone handled the event.
            return true;
        }

        /// <summary>
        /// Works like OnLoadPlc but raises SetupPlc, wrapping isChanging in a new PlcChangeArgs for
        /// each call.
        /// </summary>
        [Export]
        internal static bool OnSetupPlc(bool isChanging)
        {
            try
            {
                if (instance.setupPlc != null)
                {
                    instance.setupPlc?.Invoke(instance, new PlcChangeArgs(isChanging));
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Could not setup Plc of EvlarelDomain: {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// startKind is passed to subscribers unchanged inside PlcStartArgs, with no range check
        /// here, so handlers must cope with any int value.
        /// </summary>
        [Export]
        internal static bool OnStartPlc(int startKind)
        {
            try
            {
                if (instance.startPlc != null)
                {
                    instance.startPlc?.Invoke(instance, new PlcStartArgs(startKind));
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Could not start Plc of EvlarelDomain: {0}", ex.ToString());
                return false;
            }

            return true;
        }

        [Export]
        internal static bool OnStopPlc()
        {
            try
            {
                if (instance.stopPlc != null)
                {
                    // Subscribers get EventArgs.Empty, so PlcChangeArgs.GetIsChanging returns
                    // false for these arguments.
                    instance.stopPlc?.Invoke(instance, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Could not stop Plc of EvlarelDomain: {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same raise, catch and log shape as OnSetupPlc, raising ResetPlc.
        /// </summary>
        [Export]
        internal static bool OnResetPlc(bool isChanging)
        {
            try
            {
                if (instance.resetPlc != null)
                {
                    instance.resetPlc?.Invoke(instance, new PlcChangeArgs(isChanging));
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Could not reset Plc of EvlarelDomain: {0}", ex.ToString());
                return false;
            }

            return true;
        }

        [Export]
        [Obsolete("Do not use this event handler. This is not executed any more and will be removed in future.")]
        internal static bool OnUnloadPlc(bool isChanging)
        {
            try
            {
                if (instance.unloadPlc != null)
                {
                    instance.unloadPlc?.Invoke(instance, new PlcChangeArgs(isChanging));
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Could not unload Plc of EvlarelDomain: {0}", ex.ToString());
                return false;
            }

            return true;
        }

        [Export]
        internal static bool OnInitExceptionTask()
        {
            try
            {
                if (instance.initExceptionTask != null)
                {
                    // The event arguments are null here, so handlers must not dereference e.
                    // PlcChangeArgs.GetIsChanging(null) returns false, because the as cast of null
                    // yields null.
                    instance.initExceptionTask?.Invoke(instance, null);
                }
            }
            catch (Exception ex)
            {
                // Same failure path as the other raising methods: log the exception at Fatal level
                // and return false.
                Log.Fatal("Could not init exception task: {0}", ex.ToString());
                return false;
            }

            return true;
        }
    }
}
