// Stand-in for Valheim (the game): Teleport, a dungeon entrance or exit that moves the user to its linked point.
using UnityEngine;

public partial class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public Teleport m_targetPoint;

    // One metre in front of the target and one below it (the target hangs above the floor).
    public Vector3 GetTeleportPoint() => transform.position + transform.forward - transform.up;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_targetPoint == null) return false;
        return character.TeleportTo(m_targetPoint.GetTeleportPoint(), m_targetPoint.transform.rotation, false);
    }

    public string GetHoverText() => ItemHelpers.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
}
