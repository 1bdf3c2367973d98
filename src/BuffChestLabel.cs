/*
 * Adds a floating cost label to buff chests by cloning the gravestone's world-text object under
 * the chest, setting its text by reflection and showing it only within range and line of sight.
 * Attach adds the component at most once per container. Start builds the clone from Template and
 * FindText and removes itself if any piece is missing. Update re-checks every 0.2 seconds and
 * removes both label and component once CostLabel returns null.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Muckheim
{
    /// <summary>
    /// Floats the buff cost above the chest when the player can see the chest.
    /// The label is a clone of the gravestone's own world text, so it matches the
    /// vanilla hint's font and size rather than using any of its own GUI code.
    /// The line is built by BuffChests.CostLabel and re-checked on each refresh.
    /// </summary>
    internal sealed class BuffChestLabel : MonoBehaviour
    {
        /// <summary>
        /// FindText also uses this field's declared type to locate the text component inside the
        /// clone.
        /// </summary>
        private static readonly FieldInfo WorldTextField = AccessTools.Field(typeof(TombStone), "m_worldText");

        private const float ShowDistance = 50f;
        private const float CheckSeconds = 0.2f;
        /// <summary>
        /// Shared by every label and built lazily by the first Start; zero means not yet built.
        /// </summary>
        private static int _losMask;
        private static bool _warned;
        private static bool _logged;

        private Container _container;
        private GameObject _label;
        private float _nextCheck;

        internal static void Attach(Container container)
        {
            // A Null graphics device means nothing renders, so no label is added there or to a
            // container that already has one.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
                container.GetComponent<BuffChestLabel>() != null)
                return;

            BuffChestLabel label = container.gameObject.AddComponent<BuffChestLabel>();
            label._container = container;
        }

        private void Start()
        {
            string cost = BuffChests.CostLabel(_container);
            Transform template = Template();
            if (cost == null || template == null)
            {
                Destroy(this);
                return;
            }

            // Parenting to the chest makes the clone follow it; OnDestroy removes it along with
            // the component.
            _label = Instantiate(template.gameObject, transform);
            _label.name = "MuckheimBuffChestLabel";
            _label.transform.localPosition = new Vector3(0f, LabelHeight(), 0f);
            _label.transform.localRotation = Quaternion.identity;

            Component text = FindText(_label);
            if (text == null)
            {
                Destroy(_label);
                Destroy(this);
                return;
            }

            // The text component's type is only known through reflection, so its text property is
            // set the same way.
            AccessTools.Property(text.GetType(), "text").SetValue(text, cost, null);
            // Hidden until the first Update decides visibility, which happens at once because
            // _nextCheck starts at zero.
            _label.SetActive(false);

            if (_losMask == 0)
                _losMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }

        private void Update()
        {
            if (_label == null || Time.time < _nextCheck)
                return;
            _nextCheck = Time.time + CheckSeconds;

            if (BuffChests.CostLabel(_container) == null)
            {
                Destroy(_label);
                Destroy(this);
                return;
            }

            _label.SetActive(Visible());
        }

        private void OnDestroy()
        {
            if (_label != null)
                Destroy(_label);
        }

        private bool Visible()
        {
            Camera camera = Utils.GetMainCamera();
            Player player = Player.m_localPlayer;
            if (camera == null || player == null)
                return false;

            Vector3 labelPosition = _label.transform.position;
            // Range is measured from the player to the chest, not from the camera, so a zoomed-out
            // camera does not hide the label.
            if (Vector3.Distance(player.transform.position, transform.position) > ShowDistance)
                return false;

            RaycastHit hit;
            // Shown when nothing in the mask blocks the camera-to-label line, or when the first
            // hit belongs to the chest itself, so the chest's own colliders never hide its label.
            return !Physics.Linecast(camera.transform.position, labelPosition, out hit, _losMask) ||
                   hit.collider.transform.IsChildOf(transform);
        }

        /// Sits a little above the chest's highest solid collider so the hint
        /// clears tall chests without floating far off small ones.
        private float LabelHeight()
        {
            // The floor is 0.8 above the pivot. For a chest at y=10 whose highest solid collider
            // reaches 11.2, top becomes 11.2 and the local height is 1.8. With lower colliders it
            // stays 10.8, giving 1.4.
            float top = transform.position.y + 0.8f;
            foreach (Collider collider in GetComponentsInChildren<Collider>())
            {
                if (!collider.isTrigger)
                    top = Mathf.Max(top, collider.bounds.max.y);
            }

            return top - transform.position.y + 0.6f;
        }

        /// The gravestone's world text object, taken from the local player's
        /// gravestone (or the world prefab early on).
        private static Transform Template()
        {
            GameObject tombstone = Player.m_localPlayer != null && Player.m_localPlayer.m_tombstone != null
                ? Player.m_localPlayer.m_tombstone
                : ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;

            TombStone stone = tombstone != null ? tombstone.GetComponent<TombStone>() : null;
            Component text = stone != null ? WorldTextField.GetValue(stone) as Component : null;

            if (text == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogError("Buff chest label: the gravestone world text was not found; cost labels are disabled.");
                }
                return null;
            }

            Transform template = text.transform;
            // Climbs to the gravestone's direct child, or to the hierarchy root, so the clone
            // carries the text's parent objects and their offsets, not just the bare text.
            while (template.parent != null && template.parent != stone.transform)
                template = template.parent;

            if (!_logged)
            {
                _logged = true;
                System.Text.StringBuilder components = new System.Text.StringBuilder();
                // Includes inactive children, so the one-time log lists everything the clone will
                // contain.
                foreach (Component component in template.GetComponentsInChildren<Component>(true))
                    components.Append(component.GetType().Name).Append(' ');
                Plugin.Log.LogInfo($"Buff chest label: cloning gravestone text '{template.name}' ({components.ToString().Trim()}).");
            }

            return template;
        }

        private static Component FindText(GameObject root)
        {
            Type type = WorldTextField.FieldType;
            return root.GetComponentInChildren(type, true);
        }
    }
}
