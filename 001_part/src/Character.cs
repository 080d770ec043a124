using Normal.Realtime;
using UnityEngine;

public class Character : MonoBehaviour
{
    public Transform  Head; // HINT: This is the forward facing direction for the character. 
    public Transform  FirstPersonView; // HINT: Put the Camera in this place in the player hierarchy so that the player is in first person view.
    public Transform  TopDownView; // HINT: To switch to the top-down view, put the Camera in this place in the player hierarchy.
    public float      MovementSpeed; // HINT: Use this to multiply the player moving directional vector
    public float      TargetMovementLerpSpeed; // HINT: Use this select how fast the direction should change when the target movement changes. Use 100 for quick direction changes and 1 for slower direction changes.
    public float      LookAroundSpeed; // HINT: Use this value when looking around with the mouse to increase or decrease how quickly the player looks around.
    public bool       IsTopDown; // HINT: IsTopDown True = player with top-down view of the scene.
    // Otherwise, first person view. False = first-person
    private float _minimumX = -360f;
    private float _maximumX = 360f;
    private float _minimumY = -60f;
    private float _maximumY = 60f;
    private float _sensitivityX = 15f;
    private float _sensitivityY = 15f;

    private Vector3 _targetMovement; // HINT: This is the directional vector the player wants to move, based on WASD input.
    private Vector3 _movement; // HINT: This is the actual position the player should move to after interpolating the target movement with the current movement.
    private Rigidbody _rigidbody;

    public Transform Camera;
    private Camera _mainCamera; // HINT: If a MainCamera is set, this variable will do all the dirty work to keep the MainCamera aligned with the player for you.
    private Quaternion _headOriginalRotation;
    private float _rotationX; // HINT: Use this horizontally (X-axis) to freely look around
    private float _rotationY; // HINT: Use this vertically (Y-axis) to freely look around
    private RealtimeView _realtimeView;
    public Transform ModelTransform;

    public bool IsLocalPlayer => _realtimeView.isOwnedLocallyInHierarchy; // HINT: You can use this to check if this is the local or remote player

    /// <summary>
    /// Time.fixedDeltaTime is global, so this sets the physics step for the whole game, not just
    /// this character.
    /// </summary>
    private void Awake() {
        // Use this instead of Time.deltaTime inside FixedUpdate method.
        // Changing the default because of the networked avatars' rendering due to the Obnoro's Realtime Transform component.
        // It produces log messages saying:
        // 'RealtimeTransform has found no upcoming packets, discarding snapshot on tick 20099'
        // With the default physics step, there were too many messages and the IDE got sluggish while playing.
        Time.fixedDeltaTime = 0.016666668f;
        _rigidbody = GetComponent<Rigidbody>();
        _realtimeView = GetComponent<RealtimeView>();
    }

    private void Start() {
        // Captured before any mouse look, so yaw and pitch are always applied on top of the
        // prefab's starting head pose.
        _headOriginalRotation = Head.transform.localRotation;
        // Only the owning client claims the root, head and model transforms, so each player's pose
        // is sent by that player alone.
        if (!_realtimeView.isOwnedLocallyInHierarchy) return;
        GetComponent<RealtimeTransform>().RequestOwnership();
        Head.GetComponent<RealtimeTransform>().RequestOwnership();
        ModelTransform.GetComponent<RealtimeTransform>().RequestOwnership();
    }

    private void Update() {
        if (_realtimeView.isOwnedLocallyInHierarchy) 
        {
            CalculateTargetMovement(); // Move on all views
            if(!IsTopDown) MouseLookAround(); // Look around when not on top-down view.
        }

        // Runs for remote players too, so their camera anchor follows the view mode even though
        // they take no input here.
        var leaderView = IsTopDown ? TopDownView : FirstPersonView;
        if (Camera.parent != leaderView)
        {
            Camera.parent = leaderView;
            Camera.transform.localPosition = Vector3.zero;
            Camera.transform.localRotation = Quaternion.identity;
            UpdateMainCamera();
        }
        
        // The model turns with head yaw only, so looking up or down never tilts the body.
        if (_mainCamera != null)
            ModelTransform.localRotation = Quaternion.Euler(0f, Head.transform.localRotation.eulerAngles.y, 0f);
    }

    private void FixedUpdate()
    {
        if (_realtimeView.isOwnedLocallyInHierarchy) {
            MovePlayer();
        }
    }
    
    private void UpdateMainCamera() {
        if (_mainCamera == null) return;

        _mainCamera.transform.SetParent(Camera.parent);
        _mainCamera.transform.localPosition = Camera.localPosition;
        _mainCamera.transform.localRotation = Camera.localRotation;
    }

    public void SetMainCamera(Camera camera) {
        // Warning: The Character's camera should be disabled or it will conflict with the MainCamera.
        Camera.gameObject.SetActive(false);
        this._mainCamera = camera;
        UpdateMainCamera();
    }

    private void CalculateTargetMovement() {
        Vector3 keyboardDirection = new Vector3();
        keyboardDirection += Head.transform.right * Input.GetAxisRaw("Horizontal");
        keyboardDirection += Head.transform.forward * Input.GetAxisRaw("Vertical");
        // Normalizing keeps diagonal input as fast as straight input; with no keys held it gives
        // zero and the player slows to a stop.
        _targetMovement = keyboardDirection.normalized * MovementSpeed;
    }

    private void MovePlayer()
    {
        // Vertical velocity is kept from the rigidbody so gravity and falling are not overwritten
        // by the input.
        Vector3 movement = _rigidbody.velocity;
        // At a lerp speed of 1 and a 1/60 s step, each tick closes about 1/60 of the gap; at 60 or
        // more the factor reaches 1 and the change is instant.
        _movement = Vector3.Lerp(_movement, _targetMovement, TargetMovementLerpSpeed * Time.fixedDeltaTime);
        movement.x = _movement.x;
        movement.z = _movement.z;
        _rigidbody.velocity = movement;
    }

    private void MouseLookAround() {
        // Increment
        _rotationX += Input.GetAxis("Mouse X") * _sensitivityX * LookAroundSpeed * Time.deltaTime;
        _rotationY += Input.GetAxis("Mouse Y") * _sensitivityY * LookAroundSpeed * Time.deltaTime;
        
        // Clamp
        _rotationX = ClampAngle(_rotationX, _minimumX, _maximumX);
        _rotationY = ClampAngle(_rotationY, _minimumY, _maximumY);

        var horizontalRotation = Quaternion.AngleAxis(_rotationX, Vector3.up);
        // Negative right axis makes moving the mouse up pitch the head upward.
        var verticalRotation = Quaternion.AngleAxis(_rotationY, -Vector3.right);
        Head.transform.localRotation = _headOriginalRotation * horizontalRotation * verticalRotation;
    }

    /// <summary>
    /// Wraps the angle at most once by 360 before clamping, so 370 becomes 10 and then lies within
    /// the -60 to 60 pitch range.
    /// </summary>
    public static float ClampAngle(float angle, float min, float max) {
        if (angle < -360f)
            angle += 360f;
        if (angle > 360f)
            angle -= 360f;
        return Mathf.Clamp(angle, min, max);
    }
}
