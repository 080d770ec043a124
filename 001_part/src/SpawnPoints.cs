/*
 * Holds two spawn transforms for other components to read.
 */
using UnityEngine;

public class SpawnPoints : MonoBehaviour
{
    public Transform SpawnPoint1;
    public Transform SpawnPoint2;
}
