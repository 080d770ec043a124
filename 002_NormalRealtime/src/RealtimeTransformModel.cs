/*
 * Adds guarded setters and change events to the transform model. The SetSafe setters drop NaN
 * input and any change smaller than a per-property tolerance before calling the public setters,
 * and the flag helpers change single bits of physicsState. The model's OnWillWrite and
 * OnDidReadProperties callbacks are republished as the onWillWrite and onDidRead events, which
 * outside objects subscribe to.
 */
using UnityEngine;
using System.Runtime.CompilerServices;
using Normal.Realtime.Serialization;

using Debug = UnityEngine.Debug;

namespace Normal.Realtime
{
    public partial class RealtimeTransformModel
    {
        #region Constants

        /// <summary>
        /// Vector tolerances are compared against the squared distance, so 1e-10 lets through only
        /// changes longer than 1e-5.
        /// </summary>
        private const float EPSILON_POSITION = 0.0000000001f;
        /// <summary>
        /// For rotation the tolerance bounds 1 minus the dot product; identical quaternions give a
        /// dot of 1 and a difference of 0.
        /// </summary>
        private const float EPSILON_ROTATION = 0.000001f;
        private const float EPSILON_SCALE = 0.0000000001f;
        private const float EPSILON_VELOCITY = 0.0000000001f;
        private const float EPSILON_ANGULAR_VELOCITY = 0.0000000001f;

        #endregion

        #region Utilities

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsVectorNaN(Vector3 v) => float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsVectorEqual(Vector3 a, Vector3 b, float epsilon) => (a - b).sqrMagnitude < epsilon;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsQuaternionNaN(Quaternion q) => float.IsNaN(q.x) || float.IsNaN(q.y) || float.IsNaN(q.z) || float.IsNaN(q.w);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsQuaternionEqual(Quaternion a, Quaternion b, float epsilon) => 1.0f - Quaternion.Dot(a, b) < epsilon;

        public void SetSafePosition(Vector3 p)
        {
            // A NaN component rejects the whole vector. For example, with a current position of
            // (0, 0, 0), a new value of (0, 0, 0.000001) has a squared distance of 1e-12, which is
            // below 1e-10, so the model is left unchanged.
            if (IsVectorNaN(p) || IsVectorEqual(position, p, EPSILON_POSITION))
            {
                return;
            }

            position = p;
        }

        public void SetSafeRotation(Quaternion r)
        {
            if (IsQuaternionNaN(r) || IsQuaternionEqual(rotation, r, EPSILON_ROTATION))
            {
                return;
            }

            rotation = r;
        }

        public void SetSafeScale(Vector3 s)
        {
            if (IsVectorNaN(s) || IsVectorEqual(scale, s, EPSILON_SCALE))
            {
                return;
            }

            scale = s;
        }

        public void SetSafeVelocity(Vector3 v)
        {
            if (IsVectorNaN(v) || IsVectorEqual(velocity, v, EPSILON_VELOCITY))
            {
                return;
            }

            velocity = v;
        }
        public void SetSafeAngularVelocity(Vector3 v)
        {
            if (IsVectorNaN(v) || IsVectorEqual(angularVelocity, v, EPSILON_ANGULAR_VELOCITY))
            {
                return;
            }

            angularVelocity = v;
        }

        private bool GetPhysicsFlag(PhysicsState flag)
        {
            return (physicsState & flag) == flag;
        }

        private void SetPhysicsFlag(PhysicsState flag, bool value)
        {
            // Setting ORs the bit in and clearing ANDs with its complement. For example, state 10
            // cleared of UseGravity (2) gives 8.
            physicsState = value ? physicsState | flag : physicsState & ~flag;
        }

        #endregion

        #region Events

        public delegate void TransformWriteHandler(RealtimeTransformModel sender);
        public delegate void TransformReadHandler(RealtimeTransformModel sender, PropertyChangeSet changes);

        /// <summary>
        /// Invoked with this model as the sender; the null-conditional invoke makes having no
        /// subscribers harmless.
        /// </summary>
        public event TransformWriteHandler onWillWrite;
        public event TransformReadHandler onDidRead;

        #endregion

        [RealtimeCallback(RealtimeModelEvent.OnWillWrite)]
        private void OnWillWrite()
        {
            onWillWrite?.Invoke(this);
        }

        [RealtimeCallback(RealtimeModelEvent.OnDidReadProperties)]
        private void OnDidReadProperties(PropertyChangeSet changes)
        {
            onDidRead?.Invoke(this, changes);
        }
    }
}
