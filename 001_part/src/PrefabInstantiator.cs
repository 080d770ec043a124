using UnityEngine;

public class PrefabInstantiator : MonoBehaviour
{
    public GameObject[] Prefabs;
    [Range(0.0f, 1.0f)]
    public float ChanceToSpawn;
    public float Range;
    public Vector2 ScaleModRange;
    public float NumberOfObjectsToInstantiate;
    public Transform Parent;
    public Vector3 Offset;
    private Camera _camera;

    // Start is called before the first frame update
    void Start()
    {
        _camera = Camera.main;
    }

    // Update is called once per frame
    void Update()
    {
        // Press K to scatter scenery at the point under the mouse.
        if (!Input.GetKeyDown(KeyCode.K)) return;
        
        if (Physics.Raycast(_camera.ScreenPointToRay(Input.mousePosition), out RaycastHit hitInfo)) 
        {
            SpawnPrefabs(hitInfo.point);
        }
    }

    private void SpawnPrefabs(Vector3 origin) {
        // Each attempt spawns with probability ChanceToSpawn, so 20 attempts at 0.5 place about 10
        // objects and may place fewer.
        for (var i = 0; i < NumberOfObjectsToInstantiate; i++) {
            if (ChanceToSpawn <= Random.value) continue;
            
            var xOffset = Random.Range(-Range, Range);
            var zOffset = Random.Range(-Range, Range);
            // We want to know where on the ground the point of origin
            // plus offset is.
            //
            // We do a ray trace starting from above.
            if (!Physics.Raycast(new Vector3(origin.x + xOffset, origin.y + 25.0f, origin.z + zOffset), Vector3.down, out RaycastHit result)) continue;

            // We place down objects on terrain only.
            if (result.collider is not TerrainCollider) continue;
            
            // Prefabs must not be empty, because Random.Range would then give index 0 into an
            // empty array.
            var prefab = Prefabs[Random.Range(0, Prefabs.Length)];
            // Integer Range gives whole-degree yaw from 0 to 359.
            var rot = Quaternion.AngleAxis(Random.Range(0, 360), Vector3.up);

            // The instantiated prefab.
            var instance = Instantiate(prefab, result.point + Offset, rot, Parent);
            
            // Couldn't scale during the initial instantiation for some reason, so we do it afterwards.
            instance.transform.localScale = Vector3.one * Random.Range(ScaleModRange.x, ScaleModRange.y);
        }
    }
}
