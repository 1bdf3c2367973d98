// Stand-in for Valheim (the game): GameCamera, the third-person camera following the local player.
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;

    public static GameCamera instance => m_instance;

    public float m_distance = 4f;
    public float m_height = 1.6f;

    private Camera m_camera;

    private void Awake()
    {
        m_instance = this;
        m_camera = GetComponentInChildren<Camera>();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    /// <summary>Places the camera behind and above the local player, looking at its head.</summary>
    private void UpdateCamera(float dt)
    {
        if (m_camera == null) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Transform target = player.transform;
        Vector3 head = target.position + Vector3.up * m_height;
        m_camera.transform.position = head - target.forward * m_distance + Vector3.up * 0.5f;
        m_camera.transform.LookAt(head);
    }
}
