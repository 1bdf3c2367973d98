// Stand-in for Unity UI (UnityEngine.UI) and TextMesh Pro (TMPro): components that hold their state.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        internal float m_alpha = 1f;
        /// <summary>
        /// Here this only stores the value. Unity's also fades what the renderer draws.
        /// </summary>
        public void SetAlpha(float alpha) => m_alpha = alpha;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        private string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
