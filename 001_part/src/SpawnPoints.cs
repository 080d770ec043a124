using UnityEngine;

public class SpawnPoints : MonoBehaviour
{
    /// <summary>
    /// Holds two start positions; the spawn logic in CharacterManager reads its own fields instead.
    /// </summary>
    public Transform SpawnPoint1;
    public Transform SpawnPoint2;
}
