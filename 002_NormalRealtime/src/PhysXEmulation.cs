using UnityEngine;

namespace Normal.Realtime
{
    /// <summary>
    /// This class contains code to emulate physics simulation as it happens inside the PhysX library.
    /// 
    /// The idea is to use this code to fix the communication issues that arise from using different physic libraries,
    /// such as PhysX on desktop platforms, compared to Box2D on WebGL.
    /// 
    /// Synchronisation between different physics libraries is desirable for a number of reasons:
    /// 
    ///   - Desktop clients have been using Unity for a number of years and can pretty safely rely on them fully simulating all physics
    ///   - Some users will have made games targeting desktop only, where the use of non-PhysX will introduce bugs that take time to debug and fix
    ///   - WebGL clients that take over the simulation could cause bugs in just WebGL clients
    /// 
    /// This can in the end result in divergence between the WebGL clients and the desktop one, where some will simulate just some of the objects and others will
    /// simulate all. Those two will see each other differently, resulting in all manner of things from objects appearing to stutter to objects passing
    /// through other objects.
    /// </summary>
    public class PhysXEmulation : MonoBehaviour
    {
        /// <summary>
        /// Advances the body in whole steps of timeStep and returns the time left over. For
        /// example, a deltaTime of 0.05 with a 0.02 step runs 2 ticks and returns about 0.01.
        /// </summary>
        public static float SimulatePhysX(
            ref Vector3 position,
            ref Quaternion rotation,
            ref Vector3 linearVelocity,
            ref Vector3 angularVelocity,
            bool useGravity,
            Vector3 gravity,
            float linearDamping,
            float angularDamping,
            float maxLinearVelocity,
            float maxAngularVelocity,
            RigidbodyConstraints constraints,
            float deltaTime,
            float timeStep
        )
        {

            // A timeStep of zero or less makes this loop never end.
            for (; deltaTime >= timeStep; deltaTime -= timeStep)
            {
                // Apply the simulation for a full tick.
                SimulatePhysXTick(
                    ref position,
                    ref rotation,
                    ref linearVelocity,
                    ref angularVelocity,
                    useGravity,
                    gravity,
                    linearDamping,
                    angularDamping,
                    maxLinearVelocity,
                    maxAngularVelocity,
                    constraints,
                    timeStep);
            }

            // Return remainder fraction.
            return deltaTime;
        }

        /// <summary>
        /// One tick applies gravity, then damping, then the speed limits, then the axis locks, and
        /// then integrates. Changing the order changes the result.
        /// </summary>
        static void SimulatePhysXTick(
            ref Vector3 position,
            ref Quaternion rotation,
            ref Vector3 linearVelocity,
            ref Vector3 angularVelocity,
            bool useGravity,
            Vector3 gravity,
            float linearDamping,
            float angularDamping,
            float maxLinearVelocity,
            float maxAngularVelocity,
            RigidbodyConstraints constraints,
            float deltaTime)
        {
            // Source is from here:
            // https://github.com/NVIDIA-Omniverse/PhysX/blob/ff02aa1efa9bae74e478b6897a3cc02248202aff/physx/source/simulationcontroller/src/PxsIslandSim.cpp#L3362

            if (useGravity)
            {
                // Apply velocity for gravity.
                // ReSharper disable once Unity.InefficientPropertyAccess
                linearVelocity += (gravity * deltaTime);
            }

            // Apply damping.
            float dampingScale = linearDamping * deltaTime;
            float dampingScaleAngular = angularDamping * deltaTime;
            float velocityScale = (1.0f - dampingScale);
            float velocityScaleAngular = (1.0f - dampingScaleAngular);
            // NOTE: In the SDK this just performs a `max()`, which isn't the same as Unity's clamp.
            if (velocityScale < 0f)
                velocityScale = 0f;
            if (velocityScaleAngular < 0f)
                velocityScaleAngular = 0f;
            linearVelocity *= velocityScale;
            angularVelocity *= velocityScaleAngular;

            // Apply maximum velocities.
            float maxLinearVelocitySqr = maxLinearVelocity * maxLinearVelocity;
            float maxAngularVelocitySqr = maxAngularVelocity * maxAngularVelocity;
            float linearLengthSqr = linearVelocity.sqrMagnitude;
            if (linearLengthSqr > maxLinearVelocitySqr)
            {
                // Scales down to the speed limit while keeping the direction. For example, speed
                // 10 with a limit of 5 scales by 0.5.
                linearVelocity *= Mathf.Sqrt(maxLinearVelocitySqr / linearLengthSqr);
            }
            float angularLengthSqr = angularVelocity.sqrMagnitude;
            if (angularLengthSqr > maxAngularVelocitySqr)
            {
                angularVelocity *= Mathf.Sqrt(maxAngularVelocitySqr / angularLengthSqr);
            }

            // Apply constraints.
            if ((constraints & RigidbodyConstraints.FreezePositionX) == RigidbodyConstraints.FreezePositionX)
            {
                linearVelocity.x = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezePositionY) == RigidbodyConstraints.FreezePositionY)
            {
                linearVelocity.y = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezePositionZ) == RigidbodyConstraints.FreezePositionZ)
            {
                linearVelocity.z = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezeRotationX) == RigidbodyConstraints.FreezeRotationX)
            {
                angularVelocity.x = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezeRotationY) == RigidbodyConstraints.FreezeRotationY)
            {
                angularVelocity.y = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) == RigidbodyConstraints.FreezeRotationZ)
            {
                angularVelocity.z = 0f;
            }

            // Move these values forward by the given timestep.
            position += linearVelocity * deltaTime;

            // We use the same math as PhysX, the angular part works by splitting up the rotation into a quaternion and "world-space point".
            float angVelocityLength = angularVelocity.sqrMagnitude;
            if (angVelocityLength != 0)
            {
                angVelocityLength = Mathf.Sqrt(angVelocityLength);
                if (angVelocityLength != 0)
                {
                    // Integrate the rotation, see:
                    //
                    // https://stackoverflow.com/a/46498382

                    var halfAng = deltaTime * angVelocityLength * 0.5f;
                    var w = Mathf.Cos(halfAng);
                    var xyz = Mathf.Sin(halfAng) / angVelocityLength;
                    var W = angularVelocity * xyz;
                    var q = new Quaternion(W.x, W.y, W.z, 0);  // Inlined Quat::getQuat();

                    // The result is renormalized below because adding the w term leaves a
                    // quaternion that is not unit length.
                    q = q * rotation;  // Inlined operator*.

                    q.x += rotation.x * w;
                    q.y += rotation.y * w;
                    q.z += rotation.z * w;
                    q.w += rotation.w * w;
                    var quatLength = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
                    q.x /= quatLength;
                    q.y /= quatLength;
                    q.z /= quatLength;
                    q.w /= quatLength;
                    rotation = q;
                }
            }

        }
    }
}
