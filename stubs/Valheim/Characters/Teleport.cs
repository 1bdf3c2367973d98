// Stand-in for Valheim (the game): Teleport, a dungeon entrance or exit that moves the user to its linked point.
using UnityEngine;

public partial class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public string m_enterText = "";
    public Teleport m_targetPoint;

    // One metre in front of the target and one below it (the target hangs above the floor).
    public Vector3 GetTeleportPoint() => transform.position + transform.forward - transform.up;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_targetPoint == null) return false;
        if (!character.TeleportTo(m_targetPoint.GetTeleportPoint(), m_targetPoint.transform.rotation, false)) return false;
        if (!string.IsNullOrEmpty(m_enterText)) character.Message(MessageHud.MessageType.Center, m_enterText);
        return true;
    }

    public string GetHoverText() => Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);

    static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;
}
