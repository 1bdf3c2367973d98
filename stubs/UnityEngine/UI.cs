// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.EventSystems) and TextMesh Pro (TMPro): components that hold their state.
using System;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
        public bool IsPointerOverGameObject() => false;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        [SerializeField] protected Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => canvasRenderer.SetAlpha(useAlpha ? targetColor.a : canvasRenderer.GetAlpha());
        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        [SerializeField] private Sprite m_Sprite;
        [NonSerialized] private Sprite m_OverrideSprite;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_OverrideSprite ?? m_Sprite; set => m_OverrideSprite = value; }
        public Type type { get; set; } = Type.Simple;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
        public void SetNativeSize() { if (m_Sprite != null && rectTransform != null) rectTransform.sizeDelta = m_Sprite.rect.size; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect = new Rect(0, 0, 1, 1);
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public bool supportRichText { get; set; } = true;
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public bool IsInteractable() => interactable;
        public virtual void Select() { EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        /// <summary>What a click does: runs the listeners when the button is usable.</summary>
        public void Press() { if (IsActive() && interactable) m_OnClick.Invoke(); }
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] private bool m_IsOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => m_IsOn; set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) { m_IsOn = value; }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        [SerializeField] private float m_Value;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float value { get => m_Value; set { float v = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(float v) { m_Value = v; }
    }

    public class Scrollbar : Selectable
    {
        public float value { get; set; }
        public float size { get; set; } = 1f;
    }

    public class ScrollRect : EventSystems.UIBehaviour
    {
        public RectTransform content { get; set; }
        public float verticalNormalizedPosition { get; set; }
        public float horizontalNormalizedPosition { get; set; }
    }

    public class InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [SerializeField] protected string m_Text = "";
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public int characterLimit { get; set; }
        public string text { get => m_Text; set { string v = value ?? ""; if (v == m_Text) return; m_Text = v; onValueChanged.Invoke(v); } }
        public bool isFocused => false;
        public void ActivateInputField() { }
        public void DeactivateInputField() { }
    }

    public class LayoutElement : EventSystems.UIBehaviour
    {
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
        public bool ignoreLayout { get; set; }
    }

    public class CanvasScaler : EventSystems.UIBehaviour { public float scaleFactor = 1f; }
    public class GraphicRaycaster : EventSystems.UIBehaviour { }
    public class Mask : EventSystems.UIBehaviour { public bool showMaskGraphic = true; }
    public class RectMask2D : EventSystems.UIBehaviour { }
    public class HorizontalLayoutGroup : EventSystems.UIBehaviour { public float spacing; }
    public class VerticalLayoutGroup : EventSystems.UIBehaviour { public float spacing; }
    public class GridLayoutGroup : EventSystems.UIBehaviour { public Vector2 cellSize = new Vector2(100, 100), spacing; }
    public class ContentSizeFitter : EventSystems.UIBehaviour { }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Justified = 520, Midline = 4610, Capline = 8706
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : UnityEngine.ScriptableObject { }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        [UnityEngine.SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TMP_FontAsset font { get; set; }
        public UnityEngine.Color faceColor { get; set; } = UnityEngine.Color.white;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public UnityEngine.Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public float alpha { get => color.a; set => color = new UnityEngine.Color(color.r, color.g, color.b, value); }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(m_text, "<[^>]*>", "");
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public UnityEngine.Vector2 GetPreferredValues() => new UnityEngine.Vector2(GetParsedText().Length * fontSize * 0.5f, fontSize * 1.2f);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [UnityEngine.SerializeField] protected string m_Text = "";
        public TMP_Text textComponent { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public int characterLimit { get; set; }
        public string text { get => m_Text; set { string v = value ?? ""; if (v == m_Text) return; m_Text = v; onValueChanged.Invoke(v); } }
        public void SetTextWithoutNotify(string v) { m_Text = v ?? ""; }
        public bool isFocused => false;
        public int caretPosition { get; set; }
        public void ActivateInputField() { }
        public void DeactivateInputField(bool clearSelection = false) { }
    }

    public class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public int value { get; set; }
    }
}
