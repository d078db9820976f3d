using Torvonix.MessageBus.Client;
using Torvonix.MessageBus.Client.messages;
using Torvonix.MessageBus.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Torvonix.MessageBus.Utils
{
    /// <summary>
    /// Manages subscriptions and triggers the registered callback methods on transport subscriptions invokes.<br />
    /// Also, it informs the transport that the subscriptions have changed.
    /// </summary>
    internal class SubscriptionsList
    {
        /// <summary>
        /// Contains only subjects with valid format
        /// </summary>
        public static Regex subscribeSubjectValidator = new Regex("^(\\>|(([a-zA-Z0-9\\-_#]+|\\*)(\\.([a-zA-Z0-9\\-_#]+|\\*))*)|(([a-zA-Z0-9\\-_#]+|\\*)(\\.([a-zA-Z0-9\\-_#]+|\\*))*)(\\.\\>))$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Publish subjects are dot-separated tokens of letters, digits, '-', '_' and '#', with no
        /// wildcards. For example "orders.eu" matches and "orders.*" does not.
        /// </summary>
        public static Regex publishSubjectValidator = new Regex("^[a-zA-Z0-9\\-_#]+(\\.[a-zA-Z0-9\\-_#]+)*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Kept so the finalizer can detach exactly this handler.
        /// </summary>
        private EventHandler<MbMessageEventArgs> subscriptionEvent;
        /// <summary>
        /// Read lock for dispatching and listing, write lock for changes.
        /// </summary>
        private ReaderWriterLockSlim lockObject = new ReaderWriterLockSlim();

        /// <summary>
        /// A dictionary with subscribed subjects and their callbacks
        /// </summary>
        private Dictionary<string, List<OnMbMessageCallback>> subscriptions = new Dictionary<string, List<OnMbMessageCallback>>();
        
        /// <summary>
        /// Initializes the SubscriptionsList instance and register to receive messages from manager
        /// </summary>
        public SubscriptionsList()
        {
            // Util.GlobalTransport must be set before any instance is created.
            subscriptionEvent = new EventHandler<MbMessageEventArgs>(Transport_MbMessageEvent);
            Util.GlobalTransport.MbMessageEvent += subscriptionEvent;
        }

        /// <summary>
        /// Deinitializes the SubscriptionsList instance and unregister to receive messages
        /// </summary>
        ~SubscriptionsList()
        {
            if (subscriptionEvent != null)
                Util.GlobalTransport.MbMessageEvent -= subscriptionEvent;
        }

        /// <summary>
        /// Triggered when manager receives a message. Detect to which subscriptions it relates and invokes its registered callbacks. 
        /// </summary>
        /// <param name="sender">The sender manager</param>
        /// <param name="e">Event arguments, containing a list with matching subscriptions patterns and MB message received</param>
        private void Transport_MbMessageEvent(object sender, MbMessageEventArgs e)
        {
            // The read lock lets several messages dispatch at once. Callbacks start through
            // BeginInvoke and run asynchronously, so the lock is not held while they execute and
            // their order is not fixed.
            lockObject.EnterReadLock();
            try
            {
                // Get the correct subscription callback and call it
                foreach (var subject in e.MatchedSubjects)
                {
                    // Matched subjects with no local entry are skipped.
                    if (subscriptions.ContainsKey(subject))
                    {
                        subscriptions[subject].ForEach(callback => { callback.BeginInvoke(subject, e.Message, null, null); });
                    }
                }
            }
            finally
            {
                lockObject.ExitReadLock();
            }
        }

        /// <summary>
        /// Number of distinct subjects, not of callbacks.
        /// </summary>
        public int Count
        {
            get
            {
                return this.subscriptions.Count;
            }
        }

        /// <summary>
        /// Subscribes to a subject (adds a callback to a subject trigger)
        /// </summary>
        /// <param name="subject">The subject to receive notification on arrival</param>
        /// <param name="callback">The subscription callback</param>
        public void Subscribe(string subject, OnMbMessageCallback callback)
        {
         
            bool newSubject = true;
            lockObject.EnterWriteLock();
            try
            {
                // '*' stands for one whole token. '>' is allowed alone or as the last token. For
                // example "a.*.c", "a.>" and ">" pass, while "a.>.c" and "a*" fail.
                if (subscribeSubjectValidator.IsMatch(subject))
                {
                    if (!subscriptions.ContainsKey(subject))
                    {
                        subscriptions.Add(subject, new List<OnMbMessageCallback>() { callback });                        
                    }
                    else if (!subscriptions[subject].Contains(callback))
                    {
                        subscriptions[subject].Add(callback);                        
                    }
                    else
                    {
                        // The same callback on the same subject is reported through the Exception
                        // event, not added twice and not thrown.
                        Util.GlobalTransport.OnException(string.Format("Subject {0} is already subscribed!", subject));
                        newSubject = false;
                    }
                }
                else
                {
                    // Invalid subjects are reported, not thrown.
                    Util.GlobalTransport.OnException(string.Format("Subject {0} is invalid!", subject));
                    newSubject = false;
                }
            }
            finally
            {
                lockObject.ExitWriteLock();
            }
           
            // Also true when only a callback was added to an existing subject, so the full list is
            // republished. It runs after the write lock is released, because GetSubscriptions
            // takes the read lock and a ReaderWriterLockSlim with default settings rejects that
            // recursion.
            if (newSubject ) {
                this.UpdateSubscriptions();
            }
        }
        /// <summary>
        /// Unsubscribes from all subscriptions with a given subject
        /// </summary>
        /// <param name="subject">The exact subject that should be unsubscribed</param>
        public void Unsubscribe(string subject)
        {
            bool subjectRemoved = false;
            lockObject.EnterWriteLock();
            try
            {
                // Drops every callback of the subject. An unknown subject publishes nothing.
                if (subscriptions.ContainsKey(subject))
                {
                    subscriptions.Remove(subject);
                    subjectRemoved = true;
                }
            }
            finally 
            {
                lockObject.ExitWriteLock();
            }
            if (subjectRemoved)
            {
              this.  UpdateSubscriptions();
            }
        }

        /// <summary>
        /// Unsubscribe a specific callback from a given subscription. Removes subscription if no other callbacks are for the given subject
        /// </summary>
        /// <param name="subject">The exact subject that should be unsubscribed</param>
        /// <param name="callback">The callback to unsubscribe</param>
        public void Unsubscribe(string subject, OnMbMessageCallback callback)
        {
            bool subjectRemoved = false;
            lockObject.EnterWriteLock();
            try
            {
                if (subscriptions.ContainsKey(subject))
                {
                    if (subscriptions[subject].Contains(callback))
                    {
                        subscriptions[subject].Remove(callback);
                    }
                    // The subject disappears only once its last callback is gone, and only then is
                    // an update published.
                    if (subscriptions[subject].Count == 0)
                    {
                        subscriptions.Remove(subject);
                        subjectRemoved = true;
                    }
                }
            }
            finally
            {
                lockObject.ExitWriteLock();
            }
            if (subjectRemoved)
            {
               this. UpdateSubscriptions();
            }
        }

        /// <summary>
        /// Publishes a SubscriptionMessage with updated subscriptions to the message bus
        /// </summary>
        public void UpdateSubscriptions()
        {
           // Sends the full list of subject patterns, not a difference.
           Util.GlobalTransport.PublishMessage(this.GetSubscriptions());
        }

        /// <summary>
        /// Get a array with with all active subjects names
        /// </summary>
        /// <returns>All active subjects</returns>
        public SubscriptionMessage GetSubscriptions()
        {
            lockObject.EnterReadLock();
            try
            {
                // The keys are copied under the read lock, so the message does not change
                // afterwards.
                return new SubscriptionMessage() { Subscriptions = subscriptions.Keys.ToArray() };
            }
            finally
            {
                lockObject.ExitReadLock();
            }

        }
    }
}
