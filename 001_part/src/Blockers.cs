using UnityEngine;

// ReSharper disable once CheckNamespace
/// <summary>
/// Scenery whose colliders carry a MeshRenderer; the renderers are hidden on Awake and can be
/// shown for debugging.
/// </summary>
public class Blockers : MonoBehaviour
{
    public Transform BlockersParent;

    private bool _areCollidersVisible;

    private void Awake()
    {
        SetCollidersVisible(false);
    }

    public void SetCollidersVisible(bool visible)
    {
        _areCollidersVisible = visible;
        // Only the renderer on the same object as a collider is toggled, so colliders without a
        // MeshRenderer are skipped.
        var colliders = BlockersParent.GetComponentsInChildren<Collider>();

        if (colliders == null) return;

        foreach (var childCollider in colliders)
        {
            var meshComponent = childCollider.GetComponent<MeshRenderer>();
            if (meshComponent != null)
            {
                meshComponent.enabled = visible;
            }
        }
    }

    public void ToggleCollidersVisibility()
    {
        SetCollidersVisible(!_areCollidersVisible);
    }
}
