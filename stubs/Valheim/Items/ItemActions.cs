// Stand-in for Valheim (the game): the host actions for a player's eyes and hands on things
// (/look, /interact, /inventory, /inspect), standing in for the game's hover, use key, inventory screen and
// Unity's inspector.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

public static partial class HostActions
{
    const float c_itemReach = 10f;
    static readonly Regex s_itemTags = new Regex("<[^>]+>");

    static partial void RegisterItemActions()
    {
        // A radius given as the first argument replaces the 10 m reach, read with invariant
        // culture so "2.5" parses the same on every locale; a missing or unparsable argument falls
        // back to 10 m.
        Actions["/look"] = args => ItemLook(args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : c_itemReach);
        Actions["/interact"] = args => ItemInteract(args.Length > 0 ? args[0] : null);
        Actions["/remove"] = args => ItemRemove(args.Length > 0 ? args[0] : null);
        Actions["/inventory"] = args => ItemShowInventory();
        Actions["/inspect"] = args => ItemInspect(args.Length > 0 ? args[0] : null);
    }

    static string ItemDist(float d) => d.ToString("0.0", CultureInfo.InvariantCulture);

    static string ItemOneLine(string text)
    {
        return s_itemTags.Replace(text, "").Replace("\r", "").Replace("\n", " | ").Trim();
    }

    // Every live GameObject that carries a MonoBehaviour, once each.
    static List<GameObject> ItemLiveObjects()
    {
        var seen = new HashSet<GameObject>();
        var result = new List<GameObject>();
        foreach (MonoBehaviour mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            if (mb != null && seen.Add(mb.gameObject)) result.Add(mb.gameObject);
        return result;
    }

    static T ItemFirst<T>(GameObject go) where T : class
    {
        foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            if (mb != null && mb.enabled && mb is T t) return t;
        return null;
    }

    /// <summary>
    /// Lists every hoverable object within reach, nearest first, whereas the game shows the hover
    /// text of only the one object under the crosshair.
    /// </summary>
    static void ItemLook(float reach)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { Say("No local player."); return; }
        var found = new List<KeyValuePair<float, string>>();
        foreach (GameObject go in ItemLiveObjects())
        {
            if (go == player.gameObject) continue;
            Hoverable hoverable = ItemFirst<Hoverable>(go);
            if (hoverable == null) continue;
            float d = Vector3.Distance(player.transform.position, go.transform.position);
            if (d > reach) continue;
            string text = hoverable.GetHoverText();
            if (string.IsNullOrEmpty(text)) continue;
            // World texts floating over the object (a grave's name, a chest's label), when shown.
            foreach (TMPro.TMP_Text label in go.GetComponentsInChildren<TMPro.TMP_Text>())
                if (!string.IsNullOrEmpty(label.text)) text += "\n(floating text: " + label.text + ")";
            found.Add(new KeyValuePair<float, string>(d, ItemHelpers.PrefabName(go.name) + " at " + ItemDist(d) + " m: " + ItemOneLine(text)));
        }
        found.Sort((a, b) => a.Key.CompareTo(b.Key));
        if (found.Count == 0) Say("Nothing to look at within " + reach.ToString("0.#", CultureInfo.InvariantCulture) + " m.");
        foreach (var line in found) Say(line.Value);
    }

    // The nearest object within reach (of that prefab, when given) that carries a T; says so when there is none.
    static GameObject ItemNearest<T>(string prefab, string verb, out T found, out float bestDistance) where T : class
    {
        GameObject best = null;
        found = null;
        bestDistance = float.MaxValue;
        Player player = Player.m_localPlayer;
        if (player == null) { Say("No local player."); return null; }
        foreach (GameObject go in ItemLiveObjects())
        {
            if (go == player.gameObject) continue;
            if (prefab != null && !string.Equals(ItemHelpers.PrefabName(go.name), prefab, StringComparison.OrdinalIgnoreCase)) continue;
            T component = ItemFirst<T>(go);
            if (component == null) continue;
            float d = Vector3.Distance(player.transform.position, go.transform.position);
            if (d > c_itemReach || d >= bestDistance) continue;
            best = go;
            found = component;
            bestDistance = d;
        }
        if (best == null)
            Say(prefab != null ? "No " + prefab + " to " + verb + " within 10 m." : "Nothing to " + verb + " within 10 m.");
        return best;
    }

    static void ItemInteract(string prefab)
    {
        // The target is the nearest Interactable within 10 m, whichever way the player faces,
        // whereas the game's use key acts on the object under the crosshair.
        GameObject best = ItemNearest(prefab, "interact with", out Interactable target, out float bestDistance);
        if (best == null) return;
        string name = ItemHelpers.PrefabName(best.name);
        Container container = best.GetComponent<Container>();
        int opened = container != null ? container.m_openCount : 0;
        bool result = target.Interact(Player.m_localPlayer, false, false);
        Say("Interact " + name + " at " + ItemDist(bestDistance) + " m: " + (result ? "True" : "False"));
        if (container != null && container && (container.m_openCount != opened || !(target is Container)) && container.GetInventory() != null)
            Say(name + " contains: " + ItemHelpers.Describe(container.GetInventory()));
    }

    // The hammer's remove: deconstructs the nearest built piece (WearNTear); its contents and resources drop.
    static void ItemRemove(string prefab)
    {
        GameObject best = ItemNearest(prefab, "remove", out WearNTear piece, out float distance);
        if (best == null) return;
        Say("Remove " + ItemHelpers.PrefabName(best.name) + " at " + ItemDist(distance) + " m");
        piece.Remove();
    }

    static void ItemShowInventory()
    {
        Player player = Player.m_localPlayer;
        Inventory inventory = player != null ? player.GetInventory() : null;
        if (inventory == null) { Say("No local player."); return; }
        Say("Inventory: " + ItemHelpers.Describe(inventory));
        Say("Inventory size: " + inventory.GetWidth() + "x" + inventory.GetHeight() + ", " + inventory.NrOfItems()
            + " stacks, weight " + inventory.GetTotalWeight().ToString("0.0", CultureInfo.InvariantCulture)
            + "/" + player.GetMaxCarryWeight().ToString("0.0", CultureInfo.InvariantCulture));
    }

    static void ItemInspect(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) { Say("Usage: /inspect PREFAB"); return; }
        Player player = Player.m_localPlayer;
        Vector3 from = player != null ? player.transform.position : Vector3.zero;
        GameObject best = null;
        float bestDistance = float.MaxValue;
        foreach (GameObject go in ItemLiveObjects())
        {
            if (!string.Equals(ItemHelpers.PrefabName(go.name), prefab, StringComparison.OrdinalIgnoreCase)) continue;
            float d = Vector3.Distance(from, go.transform.position);
            if (d < bestDistance) { best = go; bestDistance = d; }
        }
        if (best == null) { Say("No " + prefab + " found."); return; }
        Say(ItemHelpers.PrefabName(best.name) + " at " + ItemDist(bestDistance) + " m:");
        Say("Transform.position = " + best.transform.position);
        foreach (Component component in best.GetComponents<Component>())
        {
            if (component == null || component is Transform) continue;
            string type = component.GetType().Name;
            // Unlike Unity's inspector, which also shows private fields marked SerializeField,
            // this lists only public instance fields, minus those marked NonSerialized.
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                Say(type + "." + field.Name + " = " + ItemFormat(field.GetValue(component), 0));
            }
        }
    }

    static string ItemFormat(object value, int depth)
    {
        if (value == null) return "null";
        if (value is UnityEngine.Object obj) return obj == null ? "null" : obj.name;
        if (value is string s) return s;
        if (value is float f) return f.ToString("0.###", CultureInfo.InvariantCulture);
        if (value is double d) return d.ToString("0.###", CultureInfo.InvariantCulture);
        if (value is Delegate) return "(delegate)";
        Type type = value.GetType();
        if (type.IsPrimitive || type.IsEnum) return Convert.ToString(value, CultureInfo.InvariantCulture);
        if (value is IEnumerable list)
        {
            var parts = new List<string>();
            int count = 0;
            foreach (object element in list)
            {
                if (count++ < 20) parts.Add(ItemFormat(element, depth + 1));
            }
            return "[" + string.Join(", ", parts) + (count > 20 ? ", ... (" + count + ")" : "") + "]";
        }
        MethodInfo toString = type.GetMethod("ToString", Type.EmptyTypes);
        if (toString != null && toString.DeclaringType != typeof(object) && toString.DeclaringType != typeof(ValueType))
            return value.ToString();
        if (depth >= 2) return type.Name;
        var fields = new List<string>();
        foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            fields.Add(field.Name + "=" + ItemFormat(field.GetValue(value), depth + 1));
        return "{" + string.Join(", ", fields) + "}";
    }
}
