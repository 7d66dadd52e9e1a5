using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace Brimeto.RefMan.Model
{
    /// <summary>
    /// Implements a collection class that exposes a CollectionChanged event similar to ObservableCollection,
    /// except that this event supports multi-threaded operations.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class MTObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Overridden so that OnCollectionChanged can read the invocation list and route each
        /// handler to its own dispatcher; the base event's handlers are not used by this class.
        /// </summary>
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Raises the CollectionChanged event in a thread-safe manner. You can pass multiple event listeners for this event
        /// and the framework will raise the event for each registered listener, if that listener is a DispatcherObject then
        /// the CollectionChanged event will be raised using the listener's Dispatcher
        /// </summary>
        /// <remarks>
        /// Each handler is invoked on its own, so an exception in one handler does not prevent the others from being called.
        /// If invoking through the dispatcher fails, the handler is called directly.
        /// </remarks>
        /// <param name="e"></param>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Blocks changes to the collection from inside a handler while the event is being
            // raised, so every handler sees the same state.
            using (BlockReentrancy())
            {
                NotifyCollectionChangedEventHandler eventHandler = CollectionChanged;
                if (eventHandler == null)
                {
                    return;
                }

                // Each subscriber is handled separately because subscribers may live on different
                // dispatcher threads.
                Delegate[] delegates = eventHandler.GetInvocationList();
                // Walk thru invocation list
                foreach (NotifyCollectionChangedEventHandler handler in delegates)
                {
                    // Only handlers whose target is a DispatcherObject can be marshalled; static
                    // handlers and plain objects run on the calling thread.
                    DispatcherObject dispatcherObject = handler.Target as DispatcherObject;
                    // If the subscriber is a DispatcherObject and different thread
                    if (dispatcherObject != null && dispatcherObject.CheckAccess() == false)
                    {
                        // Invoke handler in the target dispatcher's thread - synchronously
                        Dispatcher dispatcher = dispatcherObject.Dispatcher;
                        if (dispatcher != null && !dispatcher.CheckAccess())
                        {
                            bool invoked = false;
                            try
                            {
                                // Synchronous, so the collection does not change again before this
                                // subscriber has seen the event; DataBind priority matches WPF
                                // binding updates.
                                dispatcher.Invoke(DispatcherPriority.DataBind, new Action(() => { invoked = true; handler(this, e); }));
                                // Have to continue to next loop iteration
                                continue;
                            }
                            catch (Exception)
                            {
                                // A handler that ran and threw is not called again, like the direct call below.
                                if (invoked) continue;
                                // if the dispatcher can't do our bidding, we'll try and call the handler in our default way.
                            }
                        }
                    }
                    // Execute handler as is
                    try
                    {
                        // Exceptions are swallowed so one failing subscriber never stops the rest
                        // of the invocation list.
                        handler(this, e);
                    }
                    catch (Exception)
                    {
                        // if a thread goes amok, MTOC will not interfere with this.
                    }
                }
            }
        }
    }
}
