/*
 * Internal strategy that drives a transform model. It resets and updates the model, reacts to
 * remote reads, prepares local writes and reports interpolation warm-up.
 */
using UnityEngine;

namespace Normal.Realtime
{
    internal interface IRealtimeTransformStrategy
    {
        bool isInterpolationWarmedUp { get; }
        void Reset(RealtimeTransformModel model);
        void Update(RealtimeTransformModel model);
        void OnRemoteModelDidRead(RealtimeTransformModel model, RealtimeTransformModel.PropertyChangeSet changes);
        void OnLocalModelWillWrite(RealtimeTransformModel model);
    }
}
