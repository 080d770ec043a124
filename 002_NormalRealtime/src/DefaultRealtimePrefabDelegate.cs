// A simple prefab loading/instantiating delegate that wraps Resources.Load, Instantiate and Destroy.
// It serves as an example for how the prefab loading/instantiating process should work.
namespace Normal.Realtime {
    using Object = UnityEngine.Object;
    
    /// <summary>
    /// Prefabs are loaded by name with Resources.Load, so they must be under a Resources folder. An
    /// unknown name gives null.
    /// </summary>
    public class DefaultRealtimePrefabDelegate : IRealtimePrefabLoadDelegate, IRealtimePrefabInstantiateDelegate {
        public UnityEngine.GameObject LoadRealtimePrefab(RealtimePrefabMetadata prefabMetadata) {
            return UnityEngine.Resources.Load<UnityEngine.GameObject>(prefabMetadata.prefabName);	
        }

        public UnityEngine.GameObject InstantiateRealtimePrefab(UnityEngine.GameObject prefab) {
            return Object.Instantiate(prefab);
        }

        public void DestroyRealtimePrefab(UnityEngine.GameObject prefabInstance) {
            // Object.Destroy runs at the end of the frame, so the instance still exists until
            // then.
            Object.Destroy(prefabInstance);
        }
    }
}
