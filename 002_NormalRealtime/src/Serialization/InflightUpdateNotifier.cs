/*
 * Tracks which IConfirmedProperty objects are waiting for a given update ID, and calls Confirm on
 * each of them when that ID is acknowledged. Subscribe adds a property to a set keyed by update ID
 * and returns a subscription value whose Cancel calls Unsubscribe. The sets are recycled through a
 * stack pool: one is taken on the first subscription for an ID, and it is cleared and returned
 * when it empties or after its ack. A flag makes Subscribe and Unsubscribe throw while
 * acknowledgments are being dispatched.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Normal.Realtime.Serialization
{
    public readonly struct PropertyHeader
    {
        public readonly uint propertyID;
        public readonly Serialization.WireType propertyWireType;

        public PropertyHeader(uint propertyID, Serialization.WireType propertyWireType)
        {
            this.propertyID = propertyID;
            this.propertyWireType = propertyWireType;
        }
    }
    
    /// <summary>
    /// Handle that keeps the notifier, property and update ID, so the subscription can be cancelled
    /// later; it goes through the same lock check as Unsubscribe.
    /// </summary>
    public readonly struct InflightUpdateSubscription
    {
        public readonly InflightUpdateNotifier notifier;
        public readonly IConfirmedProperty property;
        public readonly uint updateID;

        public InflightUpdateSubscription(InflightUpdateNotifier notifier, IConfirmedProperty property, uint updateID)
        {
            this.notifier = notifier;
            this.property = property;
            this.updateID = updateID;
        }
        
        public void Cancel()
        {
            notifier.Unsubscribe(updateID, property);
        }
    }

    public class InflightUpdateNotifier
    {
        /// <summary>
        /// True only while AckUpdateID loops over a set. Changing that HashSet during the foreach
        /// would make the enumeration throw.
        /// </summary>
        private bool _lock;

        private void ThrowIfLocked()
        {
            if (_lock)
            {
                throw new Exception("Subscribe was called while the dispatcher was invoking callbacks.");
            }
        }

        public InflightUpdateSubscription Subscribe(uint updateID, IConfirmedProperty property)
        {
            ThrowIfLocked();

            // The sets are HashSets, so subscribing the same property twice for one ID stores it
            // once, and a single Unsubscribe removes it.
            if (!_properties.TryGetValue(updateID, out var subscriptions))
            {
                // We didn't find the value; make a new entry and set it
                _properties[updateID] = subscriptions = TakePropertyList();
            }

            subscriptions.Add(property);

            return new InflightUpdateSubscription(this, property, updateID);
        }

        public void Unsubscribe(uint updateID, IConfirmedProperty property)
        {
            ThrowIfLocked();

            // If we can find the subscriptions list for this updateID...
            if (!_properties.TryGetValue(updateID, out var subscriptions)) return;

            // Remove the property
            subscriptions.Remove(property);

            // If there are no more properties in the list, release the list
            if (subscriptions.Count == 0)
            {
                // The empty set goes back to the pool, and the ID is removed from the map.
                ReleasePropertyList(updateID);
            }
        }

        /// <summary>
        /// An unknown ID is a no-op. Each subscribed property is confirmed once, the set is then
        /// released, and a later ack of the same ID does nothing.
        /// </summary>
        public void AckUpdateID(uint updateID)
        {
            if (!_properties.TryGetValue(updateID, out var properties)) return;
            _lock = true;

            // SafeInvokeAck catches and logs exceptions, so one failing property does not stop the
            // others from being confirmed.
            foreach (var prop in properties)
                SafeInvokeAck(prop, updateID);
            
            ReleasePropertyList(updateID);
            _lock = false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void SafeInvokeAck(IConfirmedProperty prop, uint updateID)
        {
            try
            {
                prop.Confirm(updateID);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Caught an exception while acking {prop}.");
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Maps each update ID to the properties waiting for its acknowledgment.
        /// </summary>
        private readonly Dictionary<uint,HashSet<IConfirmedProperty>> _properties = new Dictionary<uint,HashSet<IConfirmedProperty>>();

        /// <summary>
        /// Reuses a pooled set when one is available, so each new update ID does not allocate a new
        /// set.
        /// </summary>
        private HashSet<IConfirmedProperty> TakePropertyList()
        {
            if (_pool.Count > 0)
                return _pool.Pop();
            else
                return new HashSet<IConfirmedProperty>();
        }

        /// <summary>
        /// Clearing before the push ensures every set taken from the pool starts empty.
        /// </summary>
        private void ReleasePropertyList(uint updateID)
        {
            if (!_properties.TryGetValue(updateID, out var subscriptions))
                return; // list already released

            _properties.Remove(updateID);
            subscriptions.Clear();
            _pool.Push(subscriptions);
        }

        private readonly Stack<HashSet<IConfirmedProperty>> _pool = new Stack<HashSet<IConfirmedProperty>>();
    }
}
