namespace Normal.Realtime {
    
    // Snaps the transform to the model when remote data is read and writes the transform into the model before each write, without interpolation.
    internal class RealtimeTransformSnapping : IRealtimeTransformStrategy {
        private readonly RealtimeTransform _component;
        
        public RealtimeTransformSnapping(RealtimeTransform realtimeTransform) {
            this._component = realtimeTransform;
        }
        
        public bool isInterpolationWarmedUp => true;

        public void Reset(RealtimeTransformModel model) {
            if (model == null) return;
            
            if (model.isFreshModel) {
                // Node was just created for the game because it didn't already exist in Realtime datastore
                _component.SetModelFromTransform();
            } else {
                _component.SetTransformFromModel();  // Node already exists, so translate the datastore values to the game world
            }
        }
        
        public void Update(RealtimeTransformModel model) {
        }

        public void OnLocalModelWillWrite(RealtimeTransformModel model) {
            _component.SetModelFromTransform();
        }

        public void OnRemoteModelDidRead(RealtimeTransformModel model, RealtimeTransformModel.PropertyChangeSet changes) {
            // Update our local transform to match the Realtime object's values
            _component.SetTransformFromModel();
        }
    }
}
