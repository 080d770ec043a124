/*
 * Lets callers load a prefab by name alone, by wrapping the name in a RealtimePrefabMetadata with
 * no other fields set and passing it to the delegate.
 */
using UnityEngine;

namespace Normal.Realtime {
    internal static class RealtimePrefabExtensions {
        public static GameObject LoadRealtimePrefab(this IRealtimePrefabLoadDelegate prefabDelegate, string prefabName) {
            RealtimePrefabMetadata prefabMetadata = new RealtimePrefabMetadata() {
                prefabName = prefabName,
            };
            
            return prefabDelegate.LoadRealtimePrefab(prefabMetadata);
        }
    }
}
