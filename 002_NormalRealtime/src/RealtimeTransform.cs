/*
 * Keeps a GameObject's local transform in step with a RealtimeTransformModel by handing the
 * per-frame work to one strategy object. That strategy is chosen the first time a model arrives:
 * the rigidbody strategy when a Rigidbody is attached, otherwise interpolation or snapping
 * depending on _interpolate. Until a model exists, the position, rotation and scale sync flags
 * live in the serialized fields; after that they are read from the model, and the setters write to
 * both. The model's onWillWrite event reaches the strategy only while this client owns the model,
 * and onDidRead only while it does not. Update, and for rigidbodies a fixed-step coroutine,
 * forward to the strategy once both strategy and model are set.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Normal.Realtime
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(RealtimeExecutionOrder.RealtimeTransform)]
    public sealed class RealtimeTransform : RealtimeComponent<RealtimeTransformModel>
    {
        #region Serialized Fields

        [SerializeField] private bool _interpolate = true;
        [SerializeField] private bool _syncPosition = true;
        [SerializeField] private bool _syncRotation = true;
        [SerializeField] private bool _syncScale = true;
        [SerializeField] private bool _syncVelocity = true;
        [SerializeField] private bool _maintainOwnershipWhileSleeping;

        #endregion

        /// <summary>
        /// Created lazily by GetOrCreateStrategy and never replaced, so the type chosen on the
        /// first model replacement holds for the component's lifetime; adding or removing a
        /// Rigidbody later does not switch it.
        /// </summary>
        private IRealtimeTransformStrategy _strategy;

        #region Properties

        public bool syncTransform
        {
            // True only when all three components are synced; setting it writes the same value to
            // each through the three private setters.
            get => syncPosition && syncRotation && syncScale;
            set => SyncTransform(value);
        }

        [Obsolete("This property is deprecated. Use syncPosition instead.")]
        public bool isSyncingPosition => syncPosition;

        public bool syncPosition
        {
            // Before a model is attached the serialized field answers; after that the model's
            // replicated value wins, so a change read from the network shows here even though
            // _syncPosition itself is not updated by reads.
            get => model?.syncPosition ?? _syncPosition;
            set => SyncPosition(value);
        }

        [Obsolete("This property is deprecated. Use syncRotation instead.")]
        public bool isSyncingRotation => syncRotation;

        public bool syncRotation
        {
            get => model?.syncRotation ?? _syncRotation;
            set => SyncRotation(value);
        }

        [Obsolete("This property is deprecated. Use syncScale instead.")]
        public bool isSyncingScale => syncScale;

        public bool syncScale
        {
            get => model?.syncScale ?? _syncScale;
            set => SyncScale(value);
        }

        [Obsolete("This property is deprecated. Use syncVelocity instead.")]
        public bool isSyncingVelocity => syncPosition && _syncVelocity;

        /// <summary>
        /// Velocity sync depends on position sync, so with syncPosition off this is false whatever
        /// _syncVelocity says; angular velocity depends on syncRotation in the same way.
        /// </summary>
        public bool syncVelocity => syncPosition && _syncVelocity;

        [Obsolete("This property is deprecated. Use syncAngularVelocity instead.")]
        public bool isSyncingAngularVelocity => syncRotation && _syncVelocity;

        public bool syncAngularVelocity => syncRotation && _syncVelocity;

        public bool maintainOwnershipWhileSleeping
        {
            get => _maintainOwnershipWhileSleeping;
            set => _maintainOwnershipWhileSleeping = value;
        }

        /// <summary>
        /// Requires the component to be unowned and, when a model exists, its body not to be
        /// kinematic; with no model only the ownership check applies.
        /// </summary>
        public bool isPhysicsOwnershipAvailable => isUnownedSelf && (model == null || !model.isKinematic);

        /// <summary>
        /// A local owner needs no interpolation, so this is true for it at once; otherwise the
        /// strategy decides, and it is false while no strategy exists.
        /// </summary>
        public bool isInterpolationWarmedUp => isOwnedLocallySelf || (_strategy?.isInterpolationWarmedUp ?? false);

        #endregion

        #region Sync Settings

        private void SyncTransform(bool value)
        {
            SyncPosition(value);
            SyncRotation(value);
            SyncScale(value);
        }

        private void SyncPosition(bool value)
        {
            // Writing both keeps the field current, because a fresh model is seeded from
            // _syncPosition in OnRealtimeModelReplaced.
            if (model != null) model.syncPosition = value;
            _syncPosition = value;
        }

        private void SyncRotation(bool value)
        {
            if (model != null) model.syncRotation = value;
            _syncRotation = value;
        }

        private void SyncScale(bool value)
        {
            if (model != null) model.syncScale = value;
            _syncScale = value;
        }

        #endregion

        #region Unity Events

        private void OnEnable()
        {
            // The coroutine is started only if a Rigidbody is present at enable time.
            if (GetComponent<Rigidbody>() != null)
            {
                StartCoroutine(FixedUpdateEnumerator());
            }
        }

        private void Update()
        {
            if (_strategy != null && model != null)
            {
                _strategy.Update(model);
            }
        }

        private IEnumerator FixedUpdateEnumerator()
        {
            // One WaitForFixedUpdate instance is reused for every fixed step rather than allocated
            // each loop.
            var wait = new WaitForFixedUpdate();
            while (true)
            {
                yield return wait;

                if (_strategy != null && model != null)
                {
                    (_strategy as RealtimeTransformRigidbody)?.FixedUpdate(model);
                }
            }
        }

        /// <summary>
        /// Collision callbacks reach only the rigidbody strategy; other strategies fall through the
        /// null cast.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            (_strategy as RealtimeTransformRigidbody)?.OnCollisionEnter(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            (_strategy as RealtimeTransformRigidbody)?.OnCollisionStay(collision);
        }

        private void OnCollisionExit(Collision collision)
        {
            (_strategy as RealtimeTransformRigidbody)?.OnCollisionExit(collision);
        }

        private void OnDestroy()
        {
            // Detaches the handlers from the current model so it stops calling into a destroyed
            // component; does nothing when model is null.
            UnsubscribeStrategyEvents(model);
        }

        #endregion

        #region Model

        protected override void OnRealtimeModelReplaced(RealtimeTransformModel previousModel, RealtimeTransformModel currentModel)
        {
            // Handlers move from the old model to the new one, so events from a replaced model no
            // longer reach the strategy.
            UnsubscribeStrategyEvents(previousModel);

            // A fresh model takes the component's serialized sync flags; an existing model keeps
            // its replicated flags, which then override the fields through the properties above.
            if (model.isFreshModel)
            {
                model.syncPosition = _syncPosition;
                model.syncRotation = _syncRotation;
                model.syncScale = _syncScale;
            }

            // Reset runs on every replacement, before the events are hooked up, so the strategy
            // starts from the new model's state.
            GetOrCreateStrategy().Reset(model);

            SubscribeStrategyEvents(currentModel);
        }

        private void SubscribeStrategyEvents(RealtimeTransformModel model)
        {
            if (model == null) return;

            model.onWillWrite += OnModelWillWrite;
            model.onDidRead += OnModelDidRead;
        }

        private void UnsubscribeStrategyEvents(RealtimeTransformModel model)
        {
            if (model == null) return;

            model.onWillWrite -= OnModelWillWrite;
            model.onDidRead -= OnModelDidRead;
        }

        private void OnModelWillWrite(RealtimeTransformModel model)
        {
            // Only the owner pushes its state into the model before it is serialized.
            if (model.isOwnedLocallySelf)
            {
                _strategy.OnLocalModelWillWrite(model);
            }
        }

        private void OnModelDidRead(RealtimeTransformModel model, RealtimeTransformModel.PropertyChangeSet changes)
        {
            // Only non-owners apply incoming data to the strategy; the owner's own reads are
            // ignored.
            if (!model.isOwnedLocallySelf)
            {
                _strategy.OnRemoteModelDidRead(model, changes);
            }
        }

        private IRealtimeTransformStrategy GetOrCreateStrategy()
        {
            if (_strategy == null)
            {
                // A Rigidbody takes priority over _interpolate, so a rigidbody object uses the
                // rigidbody strategy even with interpolation turned off.
                if (GetComponent<Rigidbody>() != null)
                {
                    _strategy = new RealtimeTransformRigidbody(this);
                }
                else if (_interpolate)
                {
                    _strategy = new RealtimeTransformInterpolation(this);
                }
                else
                {
                    _strategy = new RealtimeTransformSnapping(this);
                }
            }

            return _strategy;
        }

        #endregion

        #region Transform Values

        /// <summary>
        /// Applies only the synced components, in local space; the rest keep the transform's
        /// current values.
        /// </summary>
        internal void SetTransformValues(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            if (syncPosition) transform.localPosition = position;
            if (syncRotation) transform.localRotation = rotation;
            if (syncScale) transform.localScale = scale;
        }

        internal void SetTransformFromModel()
        {
            SetTransformValues(model.position, model.rotation, model.scale);
        }

        internal void SetModelValues(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // Goes through the SetSafe setters, which drop NaN values and changes below a small
            // tolerance.
            if (syncPosition) model.SetSafePosition(position);
            if (syncRotation) model.SetSafeRotation(rotation);
            if (syncScale) model.SetSafeScale(scale);
        }

        internal void SetModelFromTransform()
        {
            // Reads local-space values, matching the local space that SetTransformValues writes.
            SetModelValues(transform.localPosition, transform.localRotation, transform.localScale);
        }

        #endregion
    }
}
