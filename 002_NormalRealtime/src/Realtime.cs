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

    /// <summary>
    /// Connects the scene to a room. It creates the Room, ticks it every frame, binds the scene's
    /// RealtimeViews once the room is ready and then raises didConnectToRoom.
    /// </summary>
    public class Realtime : MonoBehaviour
    {
        public delegate void RealtimeEvent(Realtime realtime);

        /// <summary>
        /// Raised once each time the room becomes ready, after the scene views are bound.
        /// </summary>
        public event RealtimeEvent didConnectToRoom;

        [SerializeField] private string _appKey;
        [SerializeField] private string _matcherURL;

        public string appKey { get => _appKey; set => _appKey = value; }
        public string matcherURL { get => _matcherURL; set => _matcherURL = value; }

        public Room room { get; private set; }
        public bool connected => room?.connected ?? false;
        public bool connecting => room?.connecting ?? false;

        private bool _didConnectToRoom;

        private void Awake()
        {
            room = new Room { realtime = this };
        }

        public void Connect(string roomName)
        {
            _ = ConnectToRoom(roomName);
        }

        private async System.Threading.Tasks.Task ConnectToRoom(string roomName)
        {
            try
            {
                await room.Connect(roomName, new Room.ConnectOptions { appKey = _appKey, matcherURL = _matcherURL });
            }
            catch (System.Exception exception)
            {
                Debug.LogError("Realtime: Failed to connect to room \"" + roomName + "\".");
                Debug.LogException(exception);
            }
        }

        private void Update()
        {
            room.Tick(Time.deltaTime);

            if (room.connected && !_didConnectToRoom)
            {
                _didConnectToRoom = true;
                foreach (var view in FindObjectsOfType<RealtimeView>())
                {
                    if (view.IsSceneViewOf(this))
                    {
                        room.datastore.BindSceneView(view, view.sceneViewID);
                    }
                }
                didConnectToRoom?.Invoke(this);
            }
            else if (!room.connected)
            {
                _didConnectToRoom = false;
            }
        }

        private void OnDestroy()
        {
            room?.Dispose();
        }

        /// <summary>
        /// Instantiates a prefab by name through the room's prefab delegates and adds its view to
        /// the datastore, so that it appears on every client of the room.
        /// </summary>
        public static GameObject Instantiate(string prefabName, bool ownedByClient, bool preventOwnershipTakeover, bool destroyWhenOwnerOrLastClientLeaves, Realtime useInstance)
        {
            if (useInstance == null || !useInstance.connected)
            {
                throw new System.Exception("Realtime.Instantiate called without a connected Realtime instance.");
            }
            return useInstance.room.datastore.InstantiateRealtimePrefab(prefabName, ownedByClient, preventOwnershipTakeover, destroyWhenOwnerOrLastClientLeaves);
        }
    }
}
