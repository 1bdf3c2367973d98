/*
 * Clones the game's centered HUD message text into a separately named copy, with the template's
 * font size multiplied by a scale, and anchors it horizontally centered at a fraction of the
 * screen height below the top edge. Show creates the copy on first use and updates or hides it.
 * The copy is rebuilt whenever MessageHud.instance becomes a different object.
 */
using TMPro;
using UnityEngine;

namespace Muckheim
{
    /// <summary>Small persistent HUD line, positioned from the top edge.</summary>
    internal sealed class HudText
    {
        private readonly string _name;
        /// <summary>
        /// Fraction of the parent height measured down from the top; 0.1 places the line at 90% of
        /// the height.
        /// </summary>
        private readonly float _fromTop;
        private readonly float _sizeScale;
        private MessageHud _hud;
        private TMP_Text _text;

        internal HudText(string name, float fromTop, float sizeScale)
        {
            _name = name;
            _fromTop = fromTop;
            _sizeScale = sizeScale;
        }

        internal void Show(string message)
        {
            // Null or empty hides the line rather than showing blank text; if nothing was ever
            // shown, nothing is created.
            if (string.IsNullOrEmpty(message))
            {
                if (_text != null)
                    _text.gameObject.SetActive(false);
                return;
            }
            if (!Ensure()) return;
            if (!_text.gameObject.activeSelf) _text.gameObject.SetActive(true);
            // Restores full opacity on each call, whatever alpha the renderer was left at.
            _text.canvasRenderer.SetAlpha(1f);
            // Assigns only on change, so repeated calls with the same message leave the text
            // untouched.
            if (_text.text != message) _text.text = message;
        }

        private bool Ensure()
        {
            MessageHud hud = MessageHud.instance;
            // Until the HUD and its center text exist, Ensure fails and Show does nothing.
            if (hud == null || hud.m_messageCenterText == null) return false;
            // The copy is reused only while it belongs to the same HUD instance.
            if (_text != null && _hud == hud) return true;
            _hud = hud;
            TMP_Text template = hud.m_messageCenterText;
            // Instantiating under the template's parent keeps the copy in the same canvas
            // hierarchy.
            GameObject copy = Object.Instantiate(template.gameObject,
                template.transform.parent);
            copy.name = _name;
            _text = copy.GetComponent<TMP_Text>();
            _text.fontSize = template.fontSize * _sizeScale;
            _text.text = "";
            RectTransform rt = (RectTransform)copy.transform;
            // Equal min and max anchors make a point anchor, and the centered pivot with zero
            // offset puts the text's center on it; fromTop 0.2 gives anchor (0.5, 0.8).
            Vector2 anchor = new Vector2(0.5f, 1f - _fromTop);
            rt.anchorMax = anchor;
            rt.anchorMin = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            return true;
        }
    }
}
