/*
 * Synchronizes a Rigidbody through a realtime transform model. The owner writes the pose, selected
 * velocities and physics flags into the model, along with time offsets that place each write on a
 * locally kept fixed-step clock. Other clients rebuild those fixed-step timestamps from each
 * packet, buffer body frames and state frames in two timelines, and apply samples in FixedUpdate
 * at the fixed clock minus an adaptive delay. The fixed clock starts from room time at Reset,
 * advances by fixedDeltaTime in every FixedUpdate, and is snapped back in Update when it drifts
 * too far. Velocities that are not synced are derived from consecutive frames.
 */
using Normal.Utility;
using UnityEngine;

namespace Normal.Realtime {
    internal class RealtimeTransformRigidbody : IRealtimeTransformStrategy {
        private readonly RealtimeTransform _component;
        private readonly Rigidbody _rigidbody;
        
        /// <summary>
        /// Room time advanced in whole fixed steps so that it lines up with physics ticks; it only
        /// means something while _fixedRoomTimeInitialized is true.
        /// </summary>
        private double _fixedRoomTime;
        private bool _fixedRoomTimeInitialized;

        /// <summary>
        /// Returns 0 while the room is missing or not connected.
        /// </summary>
        private double roomTime {
            get {
                if (_component.realtime?.room?.connected != true) {
                    return 0;
                }
                
                return _component.realtime.room.time;
            }
        }

        /// <summary>
        /// Body frames blend between snapshots and extrapolate past the newest one. State frames
        /// use the timeline defaults, which return a snapshot's value as it is.
        /// </summary>
        private readonly Timeline<RigidbodyPhysicsBodyFrame> _physicsBodyTimeline = new Timeline<RigidbodyPhysicsBodyFrame>(new TimelineInterpolator<RigidbodyPhysicsBodyFrame>(RigidbodyPhysicsBodyFrame.Interpolate), new TimelineExtrapolator<RigidbodyPhysicsBodyFrame>(RigidbodyPhysicsBodyFrame.Extrapolate));
        private readonly Timeline<RigidbodyPhysicsStateFrame> _physicsStateTimeline = new Timeline<RigidbodyPhysicsStateFrame>();
        private readonly InterpolationDelay _delay = new InterpolationDelay(0.005f, 0.005f);

        /// <summary>
        /// The velocities recorded at the last write; ShouldSendVelocity and
        /// ShouldSendAngularVelocity measure change against these.
        /// </summary>
        private Vector3 _velocityPrevWrite = Vector3.zero;
        private Vector3 _angularVelocityPrevWrite = Vector3.zero;

        /// <summary>
        /// -1 means no owner has been recorded. FixedUpdate compares this value with the model's
        /// owner to detect the step where ownership changes.
        /// </summary>
        private int _prevModelOwner = -1;

        public RealtimeTransformRigidbody(RealtimeTransform realtimeTransform) {
            _component = realtimeTransform;
            _rigidbody = realtimeTransform.GetComponent<Rigidbody>();
        }

        private void ResetFixedRoomTime() {
            _fixedRoomTimeInitialized = false;
            _fixedRoomTime = 0;
        }

        private void InitializeFixedRoomTime() {
            // Only the first call after ResetFixedRoomTime captures room time; later calls leave
            // the running clock alone.
            if (!_fixedRoomTimeInitialized) {
                _fixedRoomTimeInitialized = true;
                _fixedRoomTime = roomTime;
            }
        }
        
        private void IncrementFixedRoomTime() {
            if (_fixedRoomTimeInitialized) {
                // While the clock is not initialized it stays at 0 and does not advance.
                _fixedRoomTime += Time.fixedDeltaTime;
            }
        }

        private void CorrectFixedRoomTimeDrift() {
            if (_fixedRoomTimeInitialized) {
                // The tolerance is 1.5 fixed steps. With fixedDeltaTime at 0.02, a gap larger than
                // 0.03 s snaps the clock to room time; smaller gaps are left alone so that steps
                // stay uniform.
                if (Mathf.Abs((float)(roomTime - _fixedRoomTime)) > Time.fixedDeltaTime * 1.5f) {
                    _fixedRoomTime = roomTime;
                }
            }
        }

        /// <summary>
        /// The sender stores roomTime minus its fixed clock as the offset, so subtracting that
        /// offset from the packet timestamp puts the frame on the sender's fixed-step clock. For
        /// example, timestamp 100.015 with offset 0.005 gives 100.010.
        /// </summary>
        private static double ReconstructFixedTimestamp(double packetRoomTime, float fixedTimeOffset) {
            return packetRoomTime - fixedTimeOffset;
        }
        
        /// <summary>
        /// The fixed clock must also be initialized, because remote sampling reads it rather than
        /// room time.
        /// </summary>
        public bool isInterpolationWarmedUp => _physicsBodyTimeline.isNotEmpty && _fixedRoomTimeInitialized && _fixedRoomTime - _delay.delay > _physicsBodyTimeline.GetOldestTime();

        public void Reset(RealtimeTransformModel model) {
            _delay.Reset();
            ClearTimelines();
            ResetFixedRoomTime();
            
            // With a null model the clock stays uninitialized, so it neither advances nor gets
            // corrected until the next Reset with a model.
            if (model == null) return;
            
            // We need a baseline to extrapolate from, so populate the timelines with a single value to start with.
            // If we use fixedRoomTime here it will ensure we don't immediately exceed the end of the timeline, which in
            // this case only has 1 value.
            InitializeFixedRoomTime();
            
            if (model.isFreshModel) {
                ResetWithLocalModel(model);
            } else {
                ResetWithRemoteModel(model);
            }
            // Recording the owner here stops the next FixedUpdate from treating the current owner
            // as a new one and waking the body.
            _prevModelOwner = model.ownerIDSelf;
        }
        
        public void Update(RealtimeTransformModel model) {
            // Correct the clock if it's drifted too far
            CorrectFixedRoomTimeDrift();
        }
        
        public void FixedUpdate(RealtimeTransformModel model) {
            IncrementFixedRoomTime();
            
            // Comparing to false skips a null model; remote-owned models are sampled on every
            // fixed step, after the clock has advanced.
            if (model?.isOwnedLocallySelf == false) {
                RemoteFixedUpdate(model);
            }
            
            // The body is woken only on the first fixed step after this client becomes the owner,
            // that is, when the recorded owner differs from the current one.
            if (model?.isOwnedLocallySelf == true && _prevModelOwner != model.ownerIDSelf) {
                // The server can sometimes send a packet before the client responsible for simulating has woken up.
                // Waking the rigidbody here ensures that packet is processed properly.
                _rigidbody.WakeUp();
            }

            // A null model records -1, so a model that later arrives already owned locally counts
            // as a change of owner.
            _prevModelOwner = model?.ownerIDSelf ?? -1;
        }

        public void OnLocalModelWillWrite(RealtimeTransformModel model) {
            ClearTimelines();  // We clear this because this client has to be authoritative until ownership of this model changes
            SetModelFromRigidbody(model);

            // This check runs after the model is written, so the final resting pose is sent before
            // ownership may be released.
            ClearOwnershipIfSleeping(model);
        }

        public void OnRemoteModelDidRead(RealtimeTransformModel model, RealtimeTransformModel.PropertyChangeSet changes) {
            // Each timeline needs strictly increasing reconstructed timestamps. A packet whose
            // time is not ahead of its timeline is skipped instead of being passed to Add, which
            // would throw. Body frames and state frames use separate offsets, so each is tested on
            // its own.
            if (IsPhysicsBodyChanged(changes) && model.timestamp > 0) {
                double timestamp = ReconstructFixedTimestamp(model.timestamp, model.physicsBodyTimeOffset);
                if (_physicsBodyTimeline.IsTimeAheadTimeline(timestamp)) {
                    // If the properties weren't changed we need to derive them on the receiving end
                    bool useModelVelocity =  _component.isSyncingVelocity || changes.velocity;
                    bool useModelAngularVelocity = _component.isSyncingAngularVelocity || changes.angularVelocity;
                    
                    AddPhysicsBodyFrame(model, timestamp, useModelVelocity, useModelAngularVelocity);
                }
            }

            if (IsPhysicsStateChanged(changes) && model.timestamp > 0) {
                double timestamp = ReconstructFixedTimestamp(model.timestamp, model.physicsStateTimeOffset);
                if (_physicsStateTimeline.IsTimeAheadTimeline(timestamp)) {
                    AddPhysicsStateFrame(model, timestamp);
                }
            }

            // The delay is driven by the raw packet timestamp, not by the reconstructed fixed-step
            // time.
            if (_delay.basis < model.timestamp) {
                _delay.Adjust(model.timestamp, roomTime, _component.realtime.room.datastoreFrameDuration); 
            }
            
            // The owner's setting is copied locally, so this client already holds it if it later
            // takes ownership and writes it back.
            _component.maintainOwnershipWhileSleeping = model.maintainOwnershipWhileSleeping;
        }

        private void ResetWithLocalModel(RealtimeTransformModel model) {
            SetModelFromRigidbody(model);
        }

        private void ResetWithRemoteModel(RealtimeTransformModel model) {
            // The stored pose is applied directly to the transform, not through the rigidbody's
            // Move methods used while sampling.
            if (_component.isSyncingPosition) { _component.transform.position = model.position; }
            if (_component.isSyncingRotation) { _component.transform.rotation = model.rotation; }
            if (_component.isSyncingScale) { _component.transform.localScale = model.scale; }

            // Reset has just cleared both timelines, so these first Add calls cannot be out of
            // order and need no ahead-of-timeline check.
            if (model.timestamp > 0) {
                double frameTimestamp = ReconstructFixedTimestamp(model.timestamp, model.physicsBodyTimeOffset);
                AddPhysicsBodyFrame(model, frameTimestamp, _component.isSyncingVelocity, _component.isSyncingAngularVelocity);

                double stateFrameTimestamp = ReconstructFixedTimestamp(model.timestamp, model.physicsStateTimeOffset);
                AddPhysicsStateFrame(model, stateFrameTimestamp);
            }
        }

        private void RemoteFixedUpdate(RealtimeTransformModel model) {
            // Both timelines are sampled at the same delayed fixed-step time, so pose and physics
            // flags stay in step.
            var time = _fixedRoomTime - _delay.delay;

            if (_physicsBodyTimeline.isEmpty) {
                SetPhysicsBodyValues(model.position, model.rotation, model.scale, model.velocity, model.angularVelocity);
            } else {
                var bodyFrame = _physicsBodyTimeline.Get(time);
                SetPhysicsBodyValues(bodyFrame.position, bodyFrame.rotation, bodyFrame.scale, bodyFrame.velocity, bodyFrame.angularVelocity);
            }

            if (_physicsStateTimeline.isEmpty) {
                // A model without an owner is treated as sleeping, so a body nobody simulates is
                // put to sleep locally.
                SetPhysicsStateValues(model.useGravity, model.isKinematic, model.isSleeping || model.isUnownedSelf);
            } else {
                var stateFrame = _physicsStateTimeline.Get(time);
                // The sleeping flag comes from the frame, but ownership is read from the live
                // model.
                SetPhysicsStateValues(stateFrame.useGravity, stateFrame.isKinematic, stateFrame.isSleeping || model.isUnownedSelf);
            }
        }

        private void ClearTimelines() {
            _physicsBodyTimeline.Clear();
            _physicsStateTimeline.Clear();
        }

        private static bool IsPhysicsBodyChanged(RealtimeTransformModel.PropertyChangeSet changes) {
            return changes.position || changes.rotation || changes.scale || changes.velocity || changes.angularVelocity;
        }

        private static bool IsPhysicsStateChanged(RealtimeTransformModel.PropertyChangeSet changes) {
            return changes.physicsState;
        }

        private void SetPhysicsBodyValues(Vector3 position, Quaternion rotation, Vector3 scale, Vector3 velocity, Vector3 angularVelocity) {
            // Pose goes through MovePosition and MoveRotation. Velocity and angular velocity are
            // applied under the position and rotation sync flags, not under the velocity sync
            // flags.
            if (_component.isSyncingPosition) { _rigidbody.MovePosition(position); }
            if (_component.isSyncingRotation) { _rigidbody.MoveRotation(rotation); }
            if (_component.isSyncingScale) { _component.transform.localScale = scale; }
            if (_component.isSyncingPosition) { _rigidbody.velocity = velocity; }
            if (_component.isSyncingRotation) { _rigidbody.angularVelocity = angularVelocity; }
        }

        private void SetPhysicsStateValues(bool useGravity, bool isKinematic, bool isSleeping) {
            _rigidbody.useGravity = useGravity;
            _rigidbody.isKinematic = isKinematic;
            
            // A false value never calls WakeUp; a sleeping body stays asleep until physics or
            // other code wakes it.
            if (isSleeping) {
                _rigidbody.Sleep();
            }
        }

        private void ClearOwnershipIfSleeping(RealtimeTransformModel model) {
            // If the rigidbody's simulation ended in a state where it was not in motion and sleeping then nobody is
            // going to step it further so we need to clear ownership and pass it on to someone else.
            
            if (!_rigidbody.isKinematic && _rigidbody.IsSleeping() && !model.maintainOwnershipWhileSleeping) {
                model.ClearOwnership(false);
            }
        }

        /// <summary>
        /// Builds one body frame from the model. Velocities come from the model when the caller
        /// says so; otherwise they are derived from the newest frame already buffered, or set to
        /// zero for the first frame. For example, a prior position of (0,0,0) at 10.00 and a new
        /// one of (0,0,1) at 10.10 give (0,0,10). With drag 0.5 and fixedDeltaTime 0.02, this is
        /// scaled by 0.99 to (0,0,9.9).
        /// </summary>
        private void AddPhysicsBodyFrame(RealtimeTransformModel model, double timestamp, bool useModelVelocity, bool useModelAngularVelocity) {
            var position = model.position;
            var rotation = model.rotation;
            
            // Scale can be animated so may potentially need to be interpolated
            var scale = model.scale;
            
            Vector3 velocity;
            Vector3 angularVelocity;
            
            if (useModelVelocity) {
                velocity = model.velocity;
            } else if (_physicsBodyTimeline.isNotEmpty) {
                // We have to derive velocity ourselves
                var priorPosition = _physicsBodyTimeline.GetNewestValue().position;
                var priorTime = _physicsBodyTimeline.GetNewestTime();

                velocity = DeriveVelocity(priorPosition, position, (float) (timestamp - priorTime));

                // This applies one fixed step of the body's linear drag to the derived velocity.
                var scaledDrag = 1 - _rigidbody.drag * Time.fixedDeltaTime;
                velocity.Scale(new Vector3(scaledDrag, scaledDrag, scaledDrag));
            } else {
                velocity = Vector3.zero;
            }
            
            if (useModelAngularVelocity) {
                angularVelocity = model.angularVelocity;
            } else if (_physicsBodyTimeline.isNotEmpty) {
                // We have to derive angular velocity ourselves
                var priorRotation = _physicsBodyTimeline.GetNewestValue().rotation;
                var priorTime = _physicsBodyTimeline.GetNewestTime();
                
                angularVelocity = DeriveAngularVelocity(priorRotation, rotation, (float) (timestamp - priorTime));
                
                // This applies one fixed step of the body's angular drag to the derived angular
                // velocity.
                var scaledDrag = 1 - _rigidbody.angularDrag * Time.fixedDeltaTime;
                angularVelocity.Scale(new Vector3(scaledDrag, scaledDrag, scaledDrag));
            } else {
                angularVelocity = Vector3.zero;
            }
            
            // Callers make sure the timestamp is ahead of the timeline, either by checking it or
            // by having just cleared the timeline, because Add throws otherwise.
            _physicsBodyTimeline.Add(timestamp, new RigidbodyPhysicsBodyFrame(position, rotation, scale, velocity, angularVelocity));
        }

        private void AddPhysicsStateFrame(RealtimeTransformModel model, double timestamp) {
            _physicsStateTimeline.Add(timestamp, new RigidbodyPhysicsStateFrame(model.useGravity, model.isKinematic, model.isSleeping));
        }
        
        private void SetModelFromRigidbody(RealtimeTransformModel model) {
            if (_component.isSyncingPosition) { model.SetSafePosition(_rigidbody.position); }
            if (_component.isSyncingRotation) { model.SetSafeRotation(_rigidbody.rotation); }
            if (_component.isSyncingScale) { model.SetSafeScale(_component.transform.localScale); }

            // Velocities are always written when synced. Otherwise they are written only when
            // their squared length changes by more than half of the value recorded at the previous
            // write.
            if (ShouldSendVelocity()) { model.SetSafeVelocity(_rigidbody.velocity); }
            if (ShouldSendAngularVelocity()) { model.SetSafeAngularVelocity(_rigidbody.angularVelocity); }
            // These values are recorded on every write, whether or not they were sent, so the next
            // comparison is against this call and not against the last value sent.
            _velocityPrevWrite = _rigidbody.velocity;
            _angularVelocityPrevWrite = _rigidbody.angularVelocity;

            model.isKinematic = _rigidbody.isKinematic;
            model.isSleeping = _rigidbody.IsSleeping();
            model.useGravity = _rigidbody.useGravity;

            model.maintainOwnershipWhileSleeping = _component.maintainOwnershipWhileSleeping;
                
            // The offset is how far room time is ahead of the fixed clock. It is stored only for a
            // group that changed, so receivers rebuild each group's timestamp from the offset sent
            // with it.
            float fixedTimeOffset = (float) (roomTime - _fixedRoomTime);
            if (model.hasPhysicsBodyChanges) {
                model.physicsBodyTimeOffset = fixedTimeOffset;
            }
            
            if (model.hasPhysicsStateChanges) {
                model.physicsStateTimeOffset = fixedTimeOffset;
            }
        }

        private bool ShouldSendVelocity() {
            if (_component.isSyncingVelocity) {
                return true;
            }
            
            var prevSqrLength = _velocityPrevWrite.sqrMagnitude;
            // For example, a previous squared speed of 4 sends only when the new one is below 2 or
            // above 6. A previous speed of zero sends as soon as the body moves at all.
            return Mathf.Abs(prevSqrLength - _rigidbody.velocity.sqrMagnitude) > prevSqrLength * 0.5f;
        }
        
        private bool ShouldSendAngularVelocity() {
            if (_component.isSyncingAngularVelocity) {
                return true;
            }
            
            var prevSqrLength = _angularVelocityPrevWrite.sqrMagnitude;
            return Mathf.Abs(prevSqrLength - _rigidbody.angularVelocity.sqrMagnitude) > prevSqrLength * 0.5f;
        }

        // While simulating, if we're making contact with a Rigidbody that is synced but owned by the World, take
        // ownership of that object to ensure the full Rigidbody simulation stays authoritative on the client
        public void OnCollisionEnter(Collision collision) {
            TakeOverCollidingRigidbodyIfOwnedByWorld(collision.rigidbody);
        }

        public void OnCollisionExit(Collision collision) {
            TakeOverCollidingRigidbodyIfOwnedByWorld(collision.rigidbody);
        }

        public void OnCollisionStay(Collision collision) {
            TakeOverCollidingRigidbodyIfOwnedByWorld(collision.rigidbody);
        }

        /// <summary>
        /// Shared by the enter, stay and exit collision callbacks, so contact in any phase can
        /// trigger a takeover.
        /// </summary>
        private void TakeOverCollidingRigidbodyIfOwnedByWorld(Rigidbody otherRigidbody) {
            if (otherRigidbody == null || otherRigidbody == _rigidbody) {
                // Ignore self-collisions
                return;
            }
            
            // The other body is claimed only while this client owns this body.
            if (!_component.isOwnedLocallySelf) {
                // Only take ownership if this Rigidbody is already authoritative
                return;
            }

            RealtimeTransform otherTransform = otherRigidbody.GetComponent<RealtimeTransform>();
            // Ownership is requested only when the other body has a RealtimeTransform and reports
            // physics ownership as available.
            if (otherTransform != null && otherTransform.isPhysicsOwnershipAvailable) {
                otherTransform.RequestOwnership();
            }
        }
        
        /// <summary>
        /// A finite difference between two frames. A near-zero interval returns zero rather than
        /// dividing by it.
        /// </summary>
        private static Vector3 DeriveVelocity(Vector3 start, Vector3 end, float dt) {
            if (Mathf.Approximately(dt, 0)) {
                return Vector3.zero;
            } else {
                return (end - start) / dt;
            }
        }

        private static Vector3 DeriveAngularVelocity(Quaternion start, Quaternion end, float dt) {
            if (Mathf.Approximately(dt, 0)) {
                return Vector3.zero;
            }
            
            // Adapted from https://forum.unity.com/threads/manually-calculate-angular-velocity-of-gameobject.289462/#post-4302796
            Quaternion deltaRotation = end * Quaternion.Inverse(start);
            deltaRotation.ToAngleAxis(out var angleDeg, out var axis);
            // ToAngleAxis gives 0 to 360, so a small backwards turn comes as nearly 360.
            if (angleDeg > 180f) angleDeg -= 360f;
            var angleRad = angleDeg * Mathf.Deg2Rad;
            // For example, a delta of 350° becomes -10°, or about -0.1745 rad. Over 0.1 s that
            // gives about -1.745 rad/s around the axis.
            return axis * (angleRad * (1.0f / dt));
        }
    }
}
