/*
 * Connects to a Realtime room named by the user and switches between a connect form and a
 * connecting indicator, polling the connection state each frame.
 */
using Normal.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ConnectMenu : MonoBehaviour {
    public GameObject ConnectForm;
    public GameObject Connecting;

    [Space]
    public TMP_InputField RoomNameInputField;
    public Button ConnectButton;

    [Space]
    public Realtime Realtime;

    void Awake() {
        ConnectButton.onClick.AddListener(OnConnectButtonClicked);
    }

    private void OnConnectButtonClicked() {
        // Names under five characters are ignored without feedback: "abcd" does nothing, while
        // "abcde" connects.
        if(!string.IsNullOrEmpty(RoomNameInputField.text) && RoomNameInputField.text.Length >= 5) {
            Realtime.Connect(RoomNameInputField.text);
        }
    }

    void Update() {
        if(Realtime.connected) {
            if(gameObject.activeInHierarchy) {
                // Deactivating this object also stops this Update, so the menu stays hidden
                // afterwards.
                gameObject.SetActive(false);
            }
        } else if(!Realtime.connecting) {
            // SetActive is called only when either object is out of place.
            if(ConnectForm.activeInHierarchy == false || Connecting.activeInHierarchy == true) {
                ConnectForm.SetActive(true);
                Connecting.SetActive(false);
            }
        } else {
            if(ConnectForm.activeInHierarchy == true || Connecting.activeInHierarchy == false) {
                ConnectForm.SetActive(false);
                Connecting.SetActive(true);
            }
        }
    }
}
