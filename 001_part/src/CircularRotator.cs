using UnityEngine;

public class CircularRotator : MonoBehaviour
{
    public float CenterDistance;
    public float RotationSpeed;

    private Vector3 _originalPosition;

    // Start is called before the first frame update
    void Start()
    {
        _originalPosition = transform.position;
    }

    // This code causes the object to orbit around the original position.
    void Update()
    {
        // The per-frame step angle, RotationSpeed degrees per second, is used both to move the
        // object around the centre and to spin it.
        Quaternion rotation = Quaternion.AngleAxis(RotationSpeed * Time.deltaTime, Vector3.up);
        // The offset follows the object's own forward axis, which turns each frame, so the object
        // moves round a circle of radius CenterDistance.
        Vector3 rotatedVector = rotation * transform.forward * CenterDistance;
        transform.position = _originalPosition + rotatedVector;
        
        // Also, rotate the object around its own axis.
        transform.rotation *= rotation;
    }
}
