using UnityEngine;

namespace Normal.Realtime
{
    /// <summary>
    /// Base of components that keep their state in a model of the datastore. The RealtimeView on the
    /// object creates the model and hands it over; ownership forwards to the model.
    /// </summary>
    public abstract class RealtimeComponent<TModel> : MonoBehaviour, IRealtimeComponent, IConfigurableComponent where TModel : RealtimeModel, new()
    {
        private TModel _model;

        /// <summary>
        /// Replacing the model calls OnRealtimeModelReplaced with the previous and the new model.
        /// </summary>
        public TModel model
        {
            get => _model;
            set
            {
                if (value == _model) return;
                var previousModel = _model;
                _model = value;
                OnRealtimeModelReplaced(previousModel, _model);
            }
        }

        public RealtimeView realtimeView { get; private set; }
        public Realtime realtime => realtimeView?.realtime;
        public Room room => realtime?.room;

        protected abstract void OnRealtimeModelReplaced(TModel previousModel, TModel currentModel);

        public void RequestOwnership() => _model.RequestOwnership();
        public void SetOwnership(int clientID) => _model.SetOwnership(clientID);
        public void ClearOwnership() => _model.ClearOwnership();

        public int ownerIDSelf => _model?.ownerIDSelf ?? -1;
        public int ownerIDInHierarchy => _model?.ownerIDInHierarchy ?? -1;
        public bool isUnownedSelf => _model?.isUnownedSelf ?? true;
        public bool isUnownedInHierarchy => _model?.isUnownedInHierarchy ?? true;
        public bool isOwnedLocallySelf => _model?.isOwnedLocallySelf ?? false;
        public bool isOwnedLocallyInHierarchy => _model?.isOwnedLocallyInHierarchy ?? false;
        public bool isOwnedRemotelySelf => _model?.isOwnedRemotelySelf ?? false;
        public bool isOwnedRemotelyInHierarchy => _model?.isOwnedRemotelyInHierarchy ?? false;

        RealtimeModel IConfigurableComponent.CreateModel() => new TModel();
        void IConfigurableComponent.SetModel(RealtimeModel model) => this.model = (TModel)model;
        void IConfigurableComponent.SetView(RealtimeView view) => realtimeView = view;
    }
}
