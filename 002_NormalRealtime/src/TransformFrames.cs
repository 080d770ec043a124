/*
 * Defines immutable snapshots of transform state that are stored on a timeline and blended between
 * entries: a full rigidbody snapshot with velocities, a set of three rigidbody flags, and a plain
 * position, rotation and scale snapshot. The Interpolate methods blend two timeline entries by a
 * fraction t, using slerp for rotation and lerp for everything else. The rigidbody snapshot can
 * also be projected forward from a single entry, assuming constant velocities.
 */
using UnityEngine;

namespace Normal.Realtime
{
    /// <summary>
    /// A representation of the state of a rigidbody.
    /// </summary>
    internal readonly struct RigidbodyPhysicsBodyFrame
    {
        public readonly Vector3 position;
        public readonly Quaternion rotation;
        public readonly Vector3 scale;
        public readonly Vector3 velocity;
        public readonly Vector3 angularVelocity;

        public RigidbodyPhysicsBodyFrame(Vector3 position, Quaternion rotation, Vector3 scale, Vector3 velocity, Vector3 angularVelocity)
        {
            this.position = position;
            this.rotation = rotation;
            this.scale = scale;
            this.velocity = velocity;
            this.angularVelocity = angularVelocity;
        }

        /// <summary>
        /// Vector3.Lerp and Quaternion.Slerp clamp t to [0, 1], so a t outside that range returns
        /// an endpoint; only the values are blended, and the entries' times are not read.
        /// </summary>
        public static RigidbodyPhysicsBodyFrame Interpolate(TimelineEntry<RigidbodyPhysicsBodyFrame> a, TimelineEntry<RigidbodyPhysicsBodyFrame> b, float t)
        {
            var fa = a.value;
            var fb = b.value;

            var position = Vector3.Lerp(fa.position, fb.position, t);
            var rotation = Quaternion.Slerp(fa.rotation, fb.rotation, t);
            var scale = Vector3.Lerp(fa.scale, fb.scale, t);
            var velocity = Vector3.Lerp(fa.velocity, fb.velocity, t);
            var angularVelocity = Vector3.Lerp(fa.angularVelocity, fb.angularVelocity, t);

            return new RigidbodyPhysicsBodyFrame(position, rotation, scale, velocity, angularVelocity);
        }

        public static RigidbodyPhysicsBodyFrame Extrapolate(TimelineEntry<RigidbodyPhysicsBodyFrame> from, double time)
        {
            // Time elapsed since the entry; a time before the entry gives a negative dt and
            // projects backwards. For example, an entry at 10.0 with velocity (2, 0, 0) and a time
            // of 10.25 give dt 0.25 and move the position by (0.5, 0, 0).
            var dt = (float)(time - from.time);
            var v = from.value;
            var position = v.position + v.velocity * dt;

            // Extrapolate the rotation by rotating around the angular velocity axis.
            var angularVelocityMagnitude = v.angularVelocity.magnitude;
            // Zero angular velocity gives a zero axis and a zero angle, and the rotation comes out
            // unchanged. The AngleAxis angle is in degrees and angularVelocity in radians per
            // second, so the angle is converted.
            var angularVelocityDirection = v.angularVelocity.normalized;
            var angle = angularVelocityMagnitude * dt * Mathf.Rad2Deg;
            // The extra rotation is multiplied on the left of the stored rotation. For example, an
            // angular velocity of (0, π, 0) over 0.5 s gives 90 degrees about Y.
            var rotation = Quaternion.AngleAxis(angle, angularVelocityDirection) * v.rotation;
            
            // Scale and both velocities carry over unchanged, in keeping with the constant-motion
            // assumption.
            var scale = v.scale;
            var velocity = v.velocity;
            var angularVelocity = v.angularVelocity;

            return new RigidbodyPhysicsBodyFrame(position, rotation, scale, velocity, angularVelocity);
        }
    }

    /// <summary>
    /// Holds the useGravity, isKinematic and isSleeping flags as three bools, with no blending
    /// method.
    /// </summary>
    internal readonly struct RigidbodyPhysicsStateFrame
    {
        public readonly bool useGravity;
        public readonly bool isKinematic;
        public readonly bool isSleeping;

        public RigidbodyPhysicsStateFrame(bool useGravity, bool isKinematic, bool isSleeping)
        {
            this.useGravity = useGravity;
            this.isKinematic = isKinematic;
            this.isSleeping = isSleeping;
        }
    }

    internal readonly struct StandardTransformFrame
    {
        public readonly Vector3 position;
        public readonly Quaternion rotation;
        public readonly Vector3 scale;

        public StandardTransformFrame(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            this.position = position;
            this.rotation = rotation;
            this.scale = scale;
        }

        /// <summary>
        /// Blends in the same way as the rigidbody frame, without the velocities; t is clamped to
        /// [0, 1] in the same way.
        /// </summary>
        public static StandardTransformFrame Interpolate(TimelineEntry<StandardTransformFrame> a, TimelineEntry<StandardTransformFrame> b, float t)
        {
            var fa = a.value;
            var fb = b.value;

            var position = Vector3.Lerp(fa.position, fb.position, t);
            var rotation = Quaternion.Slerp(fa.rotation, fb.rotation, t);
            var scale = Vector3.Lerp(fa.scale, fb.scale, t);

            return new StandardTransformFrame(position, rotation, scale);
        }
    }
}
