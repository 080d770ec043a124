/*
 * Declares the replicated state of a transform. Position, rotation, scale, velocity, angular
 * velocity and one time offset are held in unreliable properties, while the physics flags, a
 * second time offset and the three sync flags are held in reliable ones. The constructor builds
 * each wrapper from its private backing field, and the public setters skip equal values and
 * invalidate the matching stream length. Read walks the incoming property IDs, records which
 * values changed in a PropertyChangeSet, stamps the packet's room time and copies the values back
 * to the backing fields. The OnDidRead callback then raises OnDidReadProperties only when
 * something changed.
 */
using System;
using UnityEngine;
using System.Runtime.CompilerServices;
using Normal.Realtime.Serialization;

using Debug = UnityEngine.Debug;

namespace Normal.Realtime
{
    [RealtimeModel(true)]
    public partial class RealtimeTransformModel : RealtimeModel
    {
        #region MetaModel

        /// <summary>
        /// Set only in Read, and only when at least one property value changed, to the room time of
        /// the packet that carried the change.
        /// </summary>
        public double timestamp { get; private set; }

        #endregion

        #region PropertyChangeSet

        public class PropertyChangeSet : Normal.Realtime.PropertyChangeSet
        {
            /// <summary>
            /// The highest PropertyID is 13, so 14 slots cover every ID used as an index by the
            /// accessors below.
            /// </summary>
            public PropertyChangeSet() : base(14u) { }

            /// <summary>
            /// Each flag reads the bit at that property's ID; Read sets the bit when that property
            /// changed in the packet it just read.
            /// </summary>
            public bool position => this[(uint)PropertyID.Position];
            public bool rotation => this[(uint)PropertyID.Rotation];
            public bool scale => this[(uint)PropertyID.Scale];
            public bool velocity => this[(uint)PropertyID.Velocity];
            public bool angularVelocity => this[(uint)PropertyID.AngularVelocity];
            public bool physicsState => this[(uint)PropertyID.PhysicsState];
            public bool physicsBodyTimeOffset => this[(uint)PropertyID.PhysicsBodyTimeOffset];
            public bool physicsStateTimeOffset => this[(uint)PropertyID.PhysicsStateTimeOffset];
            public bool syncPosition => this[(uint)PropertyID.SyncPosition];
            public bool syncRotation => this[(uint)PropertyID.SyncRotation];
            public bool syncScale => this[(uint)PropertyID.SyncScale];
        }

        #endregion

        #region Convenience Properties

        /// <summary>
        /// True when any of position, rotation or scale reports dirty; hasPhysicsBodyChanges adds
        /// velocity and angular velocity to the same test.
        /// </summary>
        public bool hasTransformChanges => _positionProperty.dirty|| _rotationProperty.dirty || _scaleProperty.dirty;

        public bool hasPhysicsBodyChanges => hasTransformChanges || _velocityProperty.dirty || _angularVelocityProperty.dirty;

        public bool hasPhysicsStateChanges => _physicsStateProperty.dirty;

        #endregion

        #region Model vars and Properties

        public PhysicsState physicsState
        {
            // The enum is stored as a raw uint, so the casts in both directions keep every bit,
            // including combinations of flags.
            get => (PhysicsState)_physicsStateProperty.value;
            set
            {
                var rawValue = (uint)value;
                // An equal value returns early, so a no-op write does not invalidate the reliable
                // length.
                if (_physicsStateProperty.value == rawValue) return;

                _physicsStateProperty.value = rawValue;
                InvalidateReliableLength();
            }
        }

        public bool useGravity
        {
            get => GetPhysicsFlag(PhysicsState.UseGravity);
            set
            {
                if (value == useGravity) return;
                // Each flag setter goes through SetPhysicsFlag, which rewrites the whole bitmask
                // with only this bit changed and then passes through the physicsState setter.
                SetPhysicsFlag(PhysicsState.UseGravity, value);
            }
        }

        public bool isKinematic
        {
            get => GetPhysicsFlag(PhysicsState.IsKinematic);
            set
            {
                if (value == isKinematic) return;
                SetPhysicsFlag(PhysicsState.IsKinematic, value);
            }
        }

        public bool isSleeping
        {
            get => GetPhysicsFlag(PhysicsState.IsSleeping);
            set
            {
                if (value == isSleeping) return;
                SetPhysicsFlag(PhysicsState.IsSleeping, value);
            }
        }

        public bool maintainOwnershipWhileSleeping
        {
            get => GetPhysicsFlag(PhysicsState.MaintainOwnershipWhileSleeping);
            set
            {
                if (value == maintainOwnershipWhileSleeping) return;
                SetPhysicsFlag(PhysicsState.MaintainOwnershipWhileSleeping, value);
            }
        }

        public Vector3 position
        {
            get => _positionProperty.value;
            set
            {
                // Unity's Vector3 equality tolerates tiny differences, so a nearly identical value
                // counts as unchanged and nothing is invalidated.
                if (_positionProperty.value == value) return;
                _positionProperty.value = value;
                // Position uses an unreliable wrapper, so a change invalidates the unreliable
                // length; each setter invalidates the length that matches its wrapper type.
                InvalidateUnreliableLength();
            }
        }
        public Quaternion rotation
        {
            get => _rotationProperty.value;
            set
            {
                // Quaternion equality is also approximate in Unity, so a rotation that barely
                // differs is skipped here.
                if (_rotationProperty.value == value) return;
                _rotationProperty.value = value;
                InvalidateUnreliableLength();
            }
        }
        public Vector3 scale
        {
            get => _scaleProperty.value;
            set
            {
                if (_scaleProperty.value == value) return;
                _scaleProperty.value = value;
                InvalidateUnreliableLength();
            }
        }
        public Vector3 velocity
        {
            get => _velocityProperty.value;
            set
            {
                if (_velocityProperty.value == value) return;
                _velocityProperty.value = value;
                InvalidateUnreliableLength();
            }
        }
        public Vector3 angularVelocity
        {
            get => _angularVelocityProperty.value;
            set
            {
                if (_angularVelocityProperty.value == value) return;
                _angularVelocityProperty.value = value;
                InvalidateUnreliableLength();
            }
        }
        /// <summary>
        /// Travels with the unreliable body values, while physicsStateTimeOffset travels with the
        /// reliable physicsState.
        /// </summary>
        public float physicsBodyTimeOffset
        {
            get => _physicsBodyTimeOffsetProperty.value;
            set
            {
                if (_physicsBodyTimeOffsetProperty.value == value) return;
                _physicsBodyTimeOffsetProperty.value = value;
                InvalidateUnreliableLength();
            }
        }
        public float physicsStateTimeOffset
        {
            get => _physicsStateTimeOffsetProperty.value;
            set
            {
                if (_physicsStateTimeOffsetProperty.value == value) return;
                _physicsStateTimeOffsetProperty.value = value;
                InvalidateReliableLength();
            }
        }

        /// <summary>
        /// The three sync flags use reliable wrappers, alongside physicsState, rather than the
        /// unreliable ones used for the motion values.
        /// </summary>
        public bool syncPosition
        {
            get => _syncPositionProperty.value;
            set
            {
                if (_syncPositionProperty.value == value) return;
                _syncPositionProperty.value = value;
                InvalidateReliableLength();
            }
        }

        public bool syncRotation
        {
            get => _syncRotationProperty.value;
            set
            {
                if (_syncRotationProperty.value == value) return;
                _syncRotationProperty.value = value;
                InvalidateReliableLength();
            }
        }

        public bool syncScale
        {
            get => _syncScaleProperty.value;
            set
            {
                if (_syncScaleProperty.value == value) return;
                _syncScaleProperty.value = value;
                InvalidateReliableLength();
            }
        }

        #endregion

        // Make sure to update UpdateBackingFields()
        [RealtimeProperty(1, false, false)] private Vector3 _position;
        [RealtimeProperty(2, false, false)] private Quaternion _rotation;
        /// <summary>
        /// Scale starts at one, and this initialiser seeds _scaleProperty in the constructor, so a
        /// new model's scale is (1, 1, 1) while position and the velocities start at zero.
        /// </summary>
        [RealtimeProperty(3, false, false)] private Vector3 _scale = Vector3.one;
        [RealtimeProperty(4, false, false)] private Vector3 _velocity;
        [RealtimeProperty(5, false, false)] private Vector3 _angularVelocity;
        // Missing 6
        [RealtimeProperty(7, true, false)] private PhysicsState _physicsState;
        // Missing 8
        [RealtimeProperty(9, false, false)] private float _physicsBodyTimeOffset;
        /// <summary>
        /// The second attribute argument is true for exactly the properties wrapped in
        /// ReliableProperty: IDs 7, 10, 11, 12 and 13. IDs 6 and 8 are not used, and a stream
        /// carrying them reaches Read's default case and is skipped.
        /// </summary>
        [RealtimeProperty(10, true, false)] private float _physicsStateTimeOffset;
        [RealtimeProperty(11, true, false)] private bool _syncPosition;
        [RealtimeProperty(12, true, false)] private bool _syncRotation;
        [RealtimeProperty(13, true, false)] private bool _syncScale;

        /// <summary>
        /// One instance is reused for every read: it is cleared at the start of each Read and
        /// handed to OnDidReadProperties, so a handler that keeps a reference sees it change on the
        /// next read.
        /// </summary>
        private readonly PropertyChangeSet _propertyChangeSet = new PropertyChangeSet();
        private UnreliableProperty<Vector3> _positionProperty;
        private UnreliableProperty<Quaternion> _rotationProperty;
        private UnreliableProperty<Vector3> _scaleProperty;
        private UnreliableProperty<Vector3> _velocityProperty;
        private UnreliableProperty<Vector3> _angularVelocityProperty;
        private ReliableProperty<uint> _physicsStateProperty;
        private UnreliableProperty<float> _physicsBodyTimeOffsetProperty;
        private ReliableProperty<float> _physicsStateTimeOffsetProperty;
        private ReliableProperty<bool> _syncPositionProperty;
        private ReliableProperty<bool> _syncRotationProperty;
        private ReliableProperty<bool> _syncScaleProperty;

        /// <summary>
        /// Called when the parent changes; it unsubscribes the callbacks of the five reliable
        /// properties.
        /// </summary>
        protected override void OnParentReplaced(RealtimeModel previousParent, RealtimeModel currentParent)
        {
            _physicsStateProperty.UnsubscribeCallback();
            _physicsStateTimeOffsetProperty.UnsubscribeCallback();
            _syncPositionProperty.UnsubscribeCallback();
            _syncRotationProperty.UnsubscribeCallback();
            _syncScaleProperty.UnsubscribeCallback();
        }

        /// <summary>
        /// These values are used as the wire IDs, the PropertyChangeSet indices and the
        /// RealtimeProperty numbers above, so all three must stay in step.
        /// </summary>
        public enum PropertyID : uint
        {
            Position = 1,
            Rotation = 2,
            Scale = 3,
            Velocity = 4,
            AngularVelocity = 5,
            PhysicsState = 7,
            PhysicsBodyTimeOffset = 9,
            PhysicsStateTimeOffset = 10,
            SyncPosition = 11,
            SyncRotation = 12,
            SyncScale = 13
        }

        /// <summary>
        /// Each wrapper takes its starting value from its backing field, so the field initialisers
        /// become the model's initial state.
        /// </summary>
        public RealtimeTransformModel() : base(new MetaModel(), null)
        {
            _positionProperty = new UnreliableProperty<Vector3>((uint)PropertyID.Position, _position);
            _rotationProperty = new UnreliableProperty<Quaternion>((uint)PropertyID.Rotation, _rotation);
            _scaleProperty = new UnreliableProperty<Vector3>((uint)PropertyID.Scale, _scale);
            _velocityProperty = new UnreliableProperty<Vector3>((uint)PropertyID.Velocity, _velocity);
            _angularVelocityProperty = new UnreliableProperty<Vector3>((uint)PropertyID.AngularVelocity, _angularVelocity);
            _physicsStateProperty = new ReliableProperty<uint>((uint)PropertyID.PhysicsState, (uint)_physicsState);
            _physicsBodyTimeOffsetProperty = new UnreliableProperty<float>((uint)PropertyID.PhysicsBodyTimeOffset, _physicsBodyTimeOffset);
            _physicsStateTimeOffsetProperty = new ReliableProperty<float>((uint)PropertyID.PhysicsStateTimeOffset, _physicsStateTimeOffset);
            _syncPositionProperty = new ReliableProperty<bool>((uint)PropertyID.SyncPosition, _syncPosition);
            _syncRotationProperty = new ReliableProperty<bool>((uint)PropertyID.SyncRotation, _syncRotation);
            _syncScaleProperty = new ReliableProperty<bool>((uint)PropertyID.SyncScale, _syncScale);

            SubscribeEventCallback(RealtimeModelEvent.OnWillWrite, OnWillWrite);
            // OnDidRead goes through a wrapper, so OnDidReadProperties fires only when Read
            // recorded at least one change.
            SubscribeEventCallback(RealtimeModelEvent.OnDidRead, OnDidReadPropertiesWrapper);
        }

        private void OnDidReadPropertiesWrapper()
        {
            if (_propertyChangeSet.anyPropertiesChanged)
            {
                OnDidReadProperties(_propertyChangeSet);
            }
        }

        #region Serialization

        protected override int WriteLength(StreamContext context)
        {
            // The total is the meta model's length plus each property's own length; every property
            // decides how much it contributes.
            var length = MetaModelWriteLength(context);

            length += _positionProperty.WriteLength(context);
            length += _rotationProperty.WriteLength(context);
            length += _scaleProperty.WriteLength(context);
            length += _velocityProperty.WriteLength(context);
            length += _angularVelocityProperty.WriteLength(context);
            length += _physicsStateProperty.WriteLength(context);
            length += _physicsBodyTimeOffsetProperty.WriteLength(context);
            length += _physicsStateTimeOffsetProperty.WriteLength(context);
            length += _syncPositionProperty.WriteLength(context);
            length += _syncRotationProperty.WriteLength(context);
            length += _syncScaleProperty.WriteLength(context);

            return length;
        }

        protected override void Write(WriteStream stream, StreamContext context)
        {
            var anythingWritten = false;

            // The meta model is written first, then the properties in ID order, the same order
            // that WriteLength sums them.
            WriteMetaModel(stream, context);

            anythingWritten |= _positionProperty.Write(stream, context);
            anythingWritten |= _rotationProperty.Write(stream, context);
            anythingWritten |= _scaleProperty.Write(stream, context);
            anythingWritten |= _velocityProperty.Write(stream, context);
            anythingWritten |= _angularVelocityProperty.Write(stream, context);
            anythingWritten |= _physicsStateProperty.Write(stream, context);
            anythingWritten |= _physicsBodyTimeOffsetProperty.Write(stream, context);
            anythingWritten |= _physicsStateTimeOffsetProperty.Write(stream, context);
            anythingWritten |= _syncPositionProperty.Write(stream, context);
            anythingWritten |= _syncRotationProperty.Write(stream, context);
            anythingWritten |= _syncScaleProperty.Write(stream, context);

            // Any property that wrote causes the cached length for this context to be invalidated.
            if (anythingWritten) InvalidateContextLength(context);
        }

        protected override void Read(ReadStream stream, StreamContext context)
        {
            // Cleared first so that the change set describes only this packet.
            _propertyChangeSet.Clear();

            var anythingRead = false;
            // Reads IDs until the stream has none left, handling each one in the order the stream
            // holds them.
            while (stream.ReadNextPropertyID(out var propertyID))
            {
                var propertyChanged = false;
                switch (propertyID)
                {
                    // The meta model's reserved ID is read here but never counts as a property
                    // change.
                    case MetaModel.ReservedPropertyID:
                        ReadMetaModel(stream, context);
                        break;
                    case (uint)PropertyID.Position:
                        propertyChanged = _positionProperty.Read(stream, context);
                        break;
                    case (uint)PropertyID.Rotation:
                        propertyChanged = _rotationProperty.Read(stream, context);
                        break;
                    case (uint)PropertyID.Scale:
                        propertyChanged = _scaleProperty.Read(stream, context);
                        break;
                    case (uint)PropertyID.Velocity:
                        propertyChanged = _velocityProperty.Read(stream, context);
                        break;
                    case (uint)PropertyID.AngularVelocity:
                        propertyChanged = _angularVelocityProperty.Read(stream, context);
                        break;
                    case (uint)PropertyID.PhysicsState:
                        propertyChanged = _physicsStateProperty.Read(stream, context);
                        break;
                    case (uint)PropertyID.PhysicsBodyTimeOffset:
                        propertyChanged = _physicsBodyTimeOffsetProperty.Read(stream, context);
                        break;
                    case (uint)PropertyID.PhysicsStateTimeOffset:
                        propertyChanged = _physicsStateTimeOffsetProperty.Read(stream, context);
                        break;
                    case (uint)PropertyID.SyncPosition:
                        propertyChanged = _syncPositionProperty.Read(stream, context);
                        break;
                    case (uint)PropertyID.SyncRotation:
                        propertyChanged = _syncRotationProperty.Read(stream, context);
                        break;
                    case (uint)PropertyID.SyncScale:
                        propertyChanged = _syncScaleProperty.Read(stream, context);
                        break;
                    default:
                        // An unknown ID is skipped, so the properties after it in the stream can
                        // still be read.
                        stream.SkipProperty();
                        break;
                }

                // For example, a packet that changes only position and syncScale sets bits 1 and
                // 13, so changes.position and changes.syncScale are true and every other flag is
                // false.
                if (propertyChanged) _propertyChangeSet.SetPropertyChanged(propertyID);

                anythingRead |= propertyChanged;
            }

            if (anythingRead)
            {
                // The timestamp and backing fields move only when a value actually changed; a
                // packet with no changes leaves both as they were.
                timestamp = context.packetRoomTime;
                UpdateBackingFields();
            }
        }

        /// <summary>
        /// Updates the backing fields to match the current property values.
        /// </summary>
        private void UpdateBackingFields()
        {
            // Mirrors the wrappers into the serialized fields after a read; the public setters
            // change only the wrappers, so local writes are not copied here.
            _position = position;
            _rotation = rotation;
            _scale = scale;
            _velocity = velocity;
            _angularVelocity = angularVelocity;
            _physicsState = physicsState;
            _physicsBodyTimeOffset = physicsBodyTimeOffset;
            _physicsStateTimeOffset = physicsStateTimeOffset;
            _syncPosition = syncPosition;
            _syncRotation = syncRotation;
            _syncScale = syncScale;
        }

        #endregion

        #region Flags

        /// <summary>
        /// The values are single bits that combine with OR. For example, UseGravity | IsSleeping is
        /// 2 | 8 = 10, and GetPhysicsFlag(IsSleeping) on 10 gives (10 &amp; 8) == 8, which is true.
        /// </summary>
        [Flags]
        public enum PhysicsState
        {
            Default = 0,
            ShouldExtrapolate = 1 << 0,
            UseGravity = 1 << 1,
            IsKinematic = 1 << 2,
            IsSleeping = 1 << 3,
            MaintainOwnershipWhileSleeping = 1 << 4
        }

        #endregion
    }
}
