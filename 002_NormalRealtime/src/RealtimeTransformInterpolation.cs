/*
 * Drives a RealtimeTransform that this client does not own. It buffers timestamped position,
 * rotation and scale snapshots from remote reads in a timeline, and each Update samples that
 * timeline at room time minus an adaptive delay. The owner copies its transform into the model
 * before each write and clears the timeline. Reset picks between the two paths depending on
 * whether the model is fresh.
 */
using Normal.Utility;
using UnityEngine;

namespace Normal.Realtime {
    internal class RealtimeTransformInterpolation : IRealtimeTransformStrategy {
        private readonly RealtimeTransform _component;

        private double roomTime {
            get {
                // The `!= true` check covers a missing component, realtime or room as well as a
                // disconnected room, and all of these yield time 0. A sample at 0 minus the delay
                // falls at or before the oldest snapshot, so Get returns that snapshot.
                if (_component?.realtime?.room?.connected != true) {
                    return 0;
                }
                
                return _component.realtime.room.time;
            }
        }

        private readonly Timeline<StandardTransformFrame> _timeline = new Timeline<StandardTransformFrame>(new TimelineInterpolator<StandardTransformFrame>(StandardTransformFrame.Interpolate));
        private readonly InterpolationDelay _delay = new InterpolationDelay(0.005f, 0.005f);

        public RealtimeTransformInterpolation(RealtimeTransform realtimeTransform) {
            this._component = realtimeTransform;
        }

        /// <summary>
        /// Warm-up means the delayed sample time has passed the oldest snapshot, so Get blends
        /// frames instead of clamping. For example, with the oldest frame at 10.0 and a delay of
        /// 0.1, room time must exceed 10.1.
        /// </summary>
        public bool isInterpolationWarmedUp => _timeline.isNotEmpty && roomTime - _delay.delay > _timeline.GetOldestTime();

        public void Reset(RealtimeTransformModel model) {
            _delay.Reset();
            _timeline.Clear();
            
            if (model == null) return;
            
            if (model.isFreshModel) {
                ResetWithLocalModel(model);
            } else {
                ResetWithRemoteModel(model);
            }
        }
        
        public void Update(RealtimeTransformModel model) {
            // Comparing to false skips both a null model and a locally owned one; only
            // remote-owned models are interpolated.
            if (model?.isOwnedLocallySelf == false) {
                RemoteUpdate(model);
            }
        }

        public void OnLocalModelWillWrite(RealtimeTransformModel model) {
            _component.SetModelFromTransform();
            _timeline.Clear();
        }

        public void OnRemoteModelDidRead(RealtimeTransformModel model, RealtimeTransformModel.PropertyChangeSet changes) {
            // A frame is added only when position, rotation or scale changed, the timestamp is
            // positive and it is strictly newer than the newest frame. Timeline.Add throws on
            // times that are out of order or repeated, so stale packets are dropped here.
            if (IsInterpolationBodyChanged(changes) && model.timestamp > 0 && _timeline.IsTimeAheadTimeline(model.timestamp)) {
                AddTimelineFrame(model);
            }

            // The delay is adjusted only for timestamps newer than its current basis, so a
            // repeated or older packet does not move it.
            if (_delay.basis < model.timestamp) {
                _delay.Adjust(model.timestamp, roomTime, _component.realtime.room.datastoreFrameDuration);  
            }
        }

        private void RemoteUpdate(RealtimeTransformModel model) {
            // Before the first timestamped frame arrives, the transform snaps straight to the
            // model values rather than calling Get, which throws on an empty timeline.
            if (_timeline.isEmpty) {
                _component.SetTransformFromModel();
                return;
            }
            
            var frame = _timeline.Get(roomTime - _delay.delay);
            _component.SetTransformValues(frame.position, frame.rotation, frame.scale);
        }
        
        private void ResetWithLocalModel(RealtimeTransformModel model) {
            _component.SetModelFromTransform();
        }
        
        private void ResetWithRemoteModel(RealtimeTransformModel model) {
            _component.SetTransformFromModel();

            if (model.timestamp > 0) {
                AddTimelineFrame(model);
            }
        }

        private void AddTimelineFrame(RealtimeTransformModel model) {
            _timeline.Add(model.timestamp, new StandardTransformFrame(model.position, model.rotation, model.scale));
        }
        
        private static bool IsInterpolationBodyChanged(RealtimeTransformModel.PropertyChangeSet changes) {
            return changes.position || changes.rotation || changes.scale;
        }
    }
}
