using UnityEngine;

public class LookAt : MonoBehaviour
{
    public Transform[] ObjectsToOrient;
    public Transform ObjectToLookAt;

    // Start is called before the first frame update
    void Start()
    {
        // Runs only once at Start, so objects do not keep tracking a target that moves afterwards.
        foreach (var objectToOrient in ObjectsToOrient)
        {
            objectToOrient.LookAt(ObjectToLookAt);
        }
    }
}
