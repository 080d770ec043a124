/*
 * Maps uint component IDs to IConfigurableComponent instances in one private dictionary, exposing
 * its keys and values for enumeration plus lookup and insert.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

#pragma warning disable CS0414, CS0219 // variable declared but not used

namespace Normal.Realtime {
    internal class RealtimeComponentMap {

        public IEnumerable<uint> componentIDs => _storage.Keys;
        public IEnumerable<IConfigurableComponent> components => _storage.Values;

        /// <summary>
        /// Returns null for an unknown ID instead of throwing.
        /// </summary>
        public IConfigurableComponent this[uint componentID] => _storage.TryGetValue(componentID, out IConfigurableComponent value) ? value : null;

        public bool ContainsComponentID(uint componentID) => _storage.ContainsKey(componentID);
        public bool ContainsComponent(IConfigurableComponent component) => _storage.ContainsValue(component);

        /// <summary>
        /// Overwrites any component already stored under the same ID rather than throwing on
        /// duplicates.
        /// </summary>
        public void Add(uint componentID, IConfigurableComponent component) => _storage[componentID] = component;

        private readonly Dictionary<uint, IConfigurableComponent> _storage = new Dictionary<uint, IConfigurableComponent>();

    }

}
