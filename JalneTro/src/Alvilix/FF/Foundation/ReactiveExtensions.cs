/*
 * Lets a caller run one callback whenever any of several named properties changes on an object.
 * Registering runs the callback once right away. The first registration for an object also
 * attaches the one PropertyChanged handler that object gets, and that handler picks callbacks by
 * property name. A static lock guards the shared map, and callbacks run outside the lock.
 */
namespace Alvilix.FF.Foundation;

using System;
using System.Collections.Generic;
using System.ComponentModel;

internal static class ReactiveExtensions
{
    internal sealed class SubscriptionSet : Dictionary<string, CallbackList>
    {
    }

    internal sealed class CallbackList : List<Action>
    {
        /// <summary>
        /// Reserves room for 32 callbacks per property name.
        /// </summary>
        public CallbackList()
            : base(32)
        {
        }
    }

    private static readonly Dictionary<INotifyPropertyChanged, SubscriptionSet> Subscriptions = new();
    private static readonly object SyncLock = new();

    // Registers the callback to run for each property name given.
    public static void WhenChanged(this INotifyPropertyChanged publisher,
        Action callback, params string[] propertyNames)
    {
        // This is set inside the lock but read after it, so only the call that created the
        // object's entry attaches the handler.
        bool isFirstSubscription = false;

        lock (SyncLock)
        {
            if (!Subscriptions.ContainsKey(publisher))
            {
                Subscriptions[publisher] = new SubscriptionSet();
                isFirstSubscription = true;
            }

            // Add the requested property names and their callbacks.
            foreach (string propertyName in propertyNames)
            {
                if (!Subscriptions[publisher].ContainsKey(propertyName))
                {
                    Subscriptions[publisher][propertyName] = new CallbackList();
                }

                // Listing a name twice, or registering twice, adds the callback again, and it then
                // runs once for each entry.
                Subscriptions[publisher][propertyName].Add(callback);
            }
        }

        // This also runs when no property names are given.
        callback();

        if (isFirstSubscription)
        {
            publisher.PropertyChanged += (s, e) =>
            {
                Action[] callbackList = null;

                lock (SyncLock)
                {
                    // A notification with a null name or an unregistered name is ignored.
                    if (e.PropertyName is null || !Subscriptions[publisher].ContainsKey(e.PropertyName))
                    {
                        return;
                    }

                    // The copy means callbacks run without the lock held, and registrations made
                    // during dispatch don't change the list being walked.
                    callbackList = Subscriptions[publisher][e.PropertyName].ToArray();
                }

                foreach (Action cb in callbackList)
                {
                    cb();
                }
            };
        }
    }
}
