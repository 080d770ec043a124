using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using Native = Normal.Realtime.Native;
using Normal.Realtime.Serialization;
using Normal.Utility;

namespace Normal.Realtime
{
    internal interface IConfigurableComponent
    {
        /// <summary>
        /// The model is created first, then SetModel and SetView connect the component to its model
        /// and view.
        /// </summary>
        RealtimeModel CreateModel();
        void SetModel(RealtimeModel model);
        void SetView(RealtimeView view);
    }

    /// <summary>
    /// Describes the possible events that can happen to a model.
    /// </summary>
    public enum RealtimeModelEvent
    {
        /// <summary>
        /// These come in will/did pairs around each write and read, so handlers can prepare state
        /// before the data moves and react after it.
        /// </summary>
        OnWillWrite,
        OnDidWrite,

        OnWillRead,
        OnDidRead,
        /// <summary>
        /// A separate event after the individual property reads have completed.
        /// </summary>
        OnDidReadProperties
    }

    /// <summary>
    /// Describes a prefab metadata, containing the name of the prefab
    /// to instantiate.
    /// </summary>
    public struct RealtimePrefabMetadata
    {
        /// <summary>
        /// The name of the Prefab.
        /// </summary>
        public string prefabName;
    }

    /// <summary>
    /// Objects that provide the logic to load a prefab from its metadata
    /// should implement this interface.
    /// </summary>
    public interface IRealtimePrefabLoadDelegate
    {
        /// <summary>
        /// The returned prefab comes from the metadata name alone, so every client must resolve the
        /// same name to the same prefab.
        /// </summary>
        GameObject LoadRealtimePrefab(RealtimePrefabMetadata prefabMetadata);
    }

    /// <summary>
    /// These let callers replace the standard instantiate and destroy calls for realtime prefabs,
    /// and the two methods are expected to be used as a pair.
    /// </summary>
    public interface IRealtimePrefabInstantiateDelegate
    {
        GameObject InstantiateRealtimePrefab(GameObject prefab);
        void DestroyRealtimePrefab(GameObject prefabInstance);
    }

    /// <summary>
    /// These are used to predict a value past the last timeline entry from a single frame, or to
    /// blend between two entries by t.
    /// </summary>
    public delegate T TimelineExtrapolator<T>(TimelineEntry<T> frame, double time) where T : struct;
    public delegate T TimelineInterpolator<T>(TimelineEntry<T> a, TimelineEntry<T> b, float t) where T : struct;
}
