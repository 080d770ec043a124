/*
 * Attaches a child model to a parent model for realtime collections. It rejects children that are
 * not RealtimeModel instances, and children that already have a parent when a different non-null
 * parent is given.
 */
using System;
using Normal.Realtime.Serialization;
using UnityEngine;

namespace Normal.Realtime {
    
    internal static class CollectionUtilities {
        
        internal static void SetParentOnIModel(IModel child, RealtimeModel parent) {
            if (child is not RealtimeModel childModel) {
                Debug.LogError($"Realtime collection: child model {child.GetType()} cannot be cast to RealtimeModel. Please recompile {child.GetType()} using Obnoro 2 and restart your application.");
                throw new InvalidCastException();
            }

            // Giving the same parent again, including null when the child already has none,
            // returns without calling SetParent.
            if (childModel.parent == parent) {
                // nothing to do
                return;
            }

            // Detaching with a null parent, or attaching a child that has no parent, passes this
            // check; only moving a child from one parent to another throws.
            if (childModel.parent != null && parent != null) {
                throw new ArgumentException("Realtime collection: You cannot add a model that already exists in the datastore to a collection. RealtimeModels can only have a single parent model.");
            }

            childModel.SetParent(parent);
        }

    }

}
