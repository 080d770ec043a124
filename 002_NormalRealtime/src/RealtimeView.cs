using System.Collections.Generic;
using Normal.Realtime.Serialization;
using UnityEngine;

namespace Normal.Realtime
{
    /// <summary>
    /// Gives a GameObject and its RealtimeComponents a place in the datastore. Its model holds the
    /// owner, the lifetime flags and one model per component, keyed by component ID. Scene views
    /// are found by their scene view ID; prefab views are made by Realtime.Instantiate.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(RealtimeExecutionOrder.RealtimeView)]
    public class RealtimeView : MonoBehaviour
    {
        /// <summary>
        /// The Realtime instance to use. A scene view left empty is bound by the Realtime that connects.
        /// </summary>
        [SerializeField] private Realtime _realtime;
        /// <summary>
        /// Identifies a scene view in the datastore; the same on every client. 0 for prefabs.
        /// </summary>
        [SerializeField] private uint _sceneViewID;
        /// <summary>
        /// Component IDs. When empty, the RealtimeComponents are numbered in hierarchy order.
        /// </summary>
        [SerializeField] private List<SerializableComponentIDPair> _components = new List<SerializableComponentIDPair>();

        private RealtimeComponentMap _componentMap;

        public Realtime realtime => _realtime;
        public uint sceneViewID { get => _sceneViewID; set => _sceneViewID = value; }
        public RealtimeViewModel model { get; private set; }

        public int ownerIDSelf => model?.ownerIDSelf ?? -1;
        public bool isOwnedLocallyInHierarchy => model?.isOwnedLocallyInHierarchy ?? false;

        public void RequestOwnership() => model.RequestOwnership();
        public void ClearOwnership() => model.ClearOwnership();

        internal bool IsSceneViewOf(Realtime realtime) => _sceneViewID != 0 && (_realtime == null || _realtime == realtime);

        /// <summary>
        /// Each component creates its model, which is handed to it with this view. readModel fills
        /// the new models with data already received, so components see them as remote models.
        /// </summary>
        internal void Bind(RealtimeViewModel viewModel, Realtime realtime, System.Action readModel = null)
        {
            _realtime = realtime;
            model = viewModel;

            var componentMap = GetComponentMap();
            var models = new Dictionary<uint, RealtimeModel>();
            foreach (var componentID in componentMap.componentIDs)
            {
                models.Add(componentID, componentMap[componentID].CreateModel());
            }
            viewModel.SetComponents(new ImmutableModelCollection(models));
            readModel?.Invoke();

            foreach (var componentID in componentMap.componentIDs)
            {
                componentMap[componentID].SetView(this);
                componentMap[componentID].SetModel(models[componentID]);
            }
        }

        /// <summary>
        /// The model leaves the datastore; the view keeps it, unowned by anyone in a room.
        /// </summary>
        internal void Unbind()
        {
            model?.SetParent(null);
        }

        private RealtimeComponentMap GetComponentMap()
        {
            if (_componentMap != null) return _componentMap;

            _componentMap = new RealtimeComponentMap();
            if (_components.Count > 0)
            {
                foreach (var pair in _components)
                {
                    _componentMap.Add((uint)pair.componentID, (IConfigurableComponent)pair.component);
                }
            }
            else
            {
                uint componentID = 1;
                foreach (var component in GetComponentsInChildren<MonoBehaviour>())
                {
                    if (component is IConfigurableComponent configurableComponent)
                    {
                        _componentMap.Add(componentID++, configurableComponent);
                    }
                }
            }
            return _componentMap;
        }
    }
}
