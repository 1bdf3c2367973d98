// Stand-in for Valheim (the game): MessageHud, the messages in the screen's center and top-left corner.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private sealed class MsgData
    {
        public string m_text;
        public int m_amount;
        public float m_ttl;
    }

    private static MessageHud m_instance;

    public static MessageHud instance => m_instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public float m_messageCenterTime = 4f;
    public float m_messageTime = 4f;
    public int m_maxMsgs = 4;

    private float m_centerTimer;
    private readonly List<MsgData> m_msgs = new List<MsgData>();

    private void Awake()
    {
        m_instance = this;
        if (m_messageCenterText != null) m_messageCenterText.text = "";
        if (m_messageText != null) m_messageText.text = "";
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>Localizes and shows the text; it stays on screen for about four seconds.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showIconOnly = false)
    {
        // The icon and showIconOnly arguments are ignored here; the game's MessageHud draws the
        // given icon next to a top-left message.
        if (string.IsNullOrEmpty(text)) return;
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        EngineLoop.Output("[HUD] " + WithAmount(text, amount).Replace("\n", " / "));
        if (type == MessageType.Center)
        {
            if (m_messageCenterText != null)
            {
                m_messageCenterText.text = text;
                m_messageCenterText.canvasRenderer.SetAlpha(1f);
            }
            m_centerTimer = m_messageCenterTime;
            return;
        }
        m_msgs.Add(new MsgData { m_text = text, m_amount = amount, m_ttl = m_messageTime });
        while (m_msgs.Count > m_maxMsgs) m_msgs.RemoveAt(0);
        UpdateTopLeftText();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_centerTimer > 0f)
        {
            m_centerTimer -= dt;
            if (m_centerTimer <= 0f && m_messageCenterText != null) m_messageCenterText.text = "";
        }
        bool changed = m_msgs.RemoveAll(m => (m.m_ttl -= dt) <= 0f) > 0;
        if (changed) UpdateTopLeftText();
    }

    private void UpdateTopLeftText()
    {
        if (m_messageText == null) return;
        m_messageText.text = string.Join("\n", GetTopLeftLines());
    }

    /// <summary>The messages on screen now: the center one (if any), then the top-left ones.</summary>
    public List<string> GetShownMessages()
    {
        List<string> shown = new List<string>();
        if (m_centerTimer > 0f && m_messageCenterText != null && !string.IsNullOrEmpty(m_messageCenterText.text))
            shown.Add(m_messageCenterText.text);
        shown.AddRange(GetTopLeftLines());
        return shown;
    }

    private List<string> GetTopLeftLines() => m_msgs.ConvertAll(msg => WithAmount(msg.m_text, msg.m_amount));

    private static string WithAmount(string text, int amount) => amount > 0 ? text + " x" + amount : text;
}
