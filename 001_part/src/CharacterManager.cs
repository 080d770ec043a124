using Normal.Realtime;
using System.Collections;
using System.Linq;
using UnityEngine;

// ReSharper disable once CheckNamespace
public class CharacterManager : MonoBehaviour {
    
    public Camera MainCamera;
    [Space]
    public GameStateComponent GameStateComponent;
    [Space]
    public Transform SpawnPoint1;
    public Transform SpawnPoint2;
    
    private Realtime _realtime;

    /// <summary>
    /// The local player is the player that is controlled by the local user,
    /// based on the IsLocalPlayer from the Character component.
    /// </summary>
    public Character LocalPlayer => FindObjectsOfType<Character>().FirstOrDefault(c => c.IsLocalPlayer);

    /// <summary>
    /// The other player is the player that is not controlled by the local user.
    /// </summary>
    public Character OtherPlayer => FindObjectsOfType<Character>().FirstOrDefault(c => !c.IsLocalPlayer);

    public GameObject EndGameUI; // HINT: Show this UI when the players get close to winning

    void Awake() {
        // Pay attention to the execution order 
        _realtime = GetComponent<Realtime>();
        // Subscribed in Awake so the handler is in place before the Realtime connection can
        // finish.
        _realtime.didConnectToRoom += DidConnectToRoom;
    }

    /// <summary>
    /// Instantiate a Character object after connecting to the room (session)
    /// </summary>
    /// <param name="realtime"></param>
    void DidConnectToRoom(Realtime realtime) {
        // Create a Character object
        var character = Realtime.Instantiate("Character", true, true, true, realtime).GetComponent<Character>();
        // Only the locally spawned character receives the scene camera; remote characters keep
        // their own.
        character.SetMainCamera(Camera.main); // The MainCamera must be assigned to any one character and forwarded accordingly by script afterwards.
        
        StartCoroutine(PlaceAtSpawnPoint(realtime, character));
        
        StartCoroutine(CheckForWinCoroutine());
        
        Cursor.visible = false;
    }

    /// <summary>
    /// Waits four frames before placing so the networked GameState can sync first; a third or later
    /// player falls back to the first spawn point.
    /// </summary>
    IEnumerator PlaceAtSpawnPoint(Realtime realtime, Character character)
    {
        yield return null;
        yield return null;
        yield return null; 
        yield return null;
        
        if (GameStateComponent != null && GameStateComponent.GameState != null) {
            Debug.Log("GameState is not null");
            if (!GameStateComponent.GameState.firstPlayerSpawned) {
                character.transform.position = SpawnPoint1.position;
                character.transform.rotation = SpawnPoint1.rotation;
                
                 // Ownership is taken just long enough to set the flag and then cleared, so either
                 // client can claim the other slot.
                 GameStateComponent.realtimeView.RequestOwnership();
                 GameStateComponent.GameState.firstPlayerSpawned = true;
                 GameStateComponent.realtimeView.ClearOwnership();
                 Debug.Log($"Player 1 spawned at first spawn point: {GameStateComponent.GameState.firstPlayerSpawned}");
            }
            else if (!GameStateComponent.GameState.secondPlayerSpawned) {
                character.transform.position = SpawnPoint2.position;
                character.transform.rotation = SpawnPoint2.rotation;
                
                GameStateComponent.realtimeView.RequestOwnership();
                GameStateComponent.GameState.secondPlayerSpawned = true;
                GameStateComponent.realtimeView.ClearOwnership();
                Debug.Log($"Player 2 spawned at second spawn point: {GameStateComponent.GameState.secondPlayerSpawned}");
            }
            else {
                character.transform.position = SpawnPoint1.position;
                character.transform.rotation = SpawnPoint1.rotation;
            }
        }
    }

    IEnumerator CheckForWinCoroutine() {
        while (true) {
            // Checked twice a second; once EndGameUI is active this never fires again, and the
            // local character stops taking input.
            if (LocalPlayer != null && OtherPlayer != null && Vector3.Distance(LocalPlayer.transform.position, OtherPlayer.transform.position) < 6f && EndGameUI != null && !EndGameUI.activeInHierarchy) {
                EndGameUI.SetActive(true); 
                LocalPlayer.enabled = false;
                Cursor.visible = true;
            }

            yield return new WaitForSeconds(0.5f);
        }
    }
}
