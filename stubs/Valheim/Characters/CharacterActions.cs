// Stand-in for Valheim (the game): host actions for the player's body — taking damage, skills, forsaken power, attacking.
using System.Globalization;
using UnityEngine;

public static partial class HostActions
{
    static partial void RegisterCharacterActions()
    {
        // /hurt DAMAGE: the local player takes a hit of DAMAGE.
        Actions["/hurt"] = args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Say("/hurt: no local player."); return; }
            if (args.Length < 1 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float damage))
            {
                Say("Usage: /hurt DAMAGE");
                return;
            }
            HitData hit = new HitData { m_point = player.GetCenterPoint(), m_dir = Vector3.down, m_hitType = HitData.HitType.Self };
            hit.m_damage.m_damage = damage;
            player.Damage(hit);
            string dead = player.IsDead() ? " (dead)" : "";
            Say(CharacterText($"{player.GetPlayerName()} took {damage:0.#} damage: health {player.GetHealth():0.#}/{player.GetMaxHealth():0.#}{dead}"));
        };

        // /skills: every skill with its level, factor and random roll range (as the weapon tooltip uses it), one roll and
        // the progress to the next level (the skills panel's bar).
        Actions["/skills"] = args =>
        {
            Player player = Player.m_localPlayer;
            Skills skills = player != null ? player.GetSkills() : null;
            if (skills == null) { Say("/skills: no local player."); return; }
            foreach (Skills.SkillDef def in skills.m_skills)
            {
                skills.GetRandomSkillRange(out float min, out float max, def.m_skill);
                Say(CharacterText($"{def.m_skill}: level {skills.GetSkillLevel(def.m_skill):0.##}, factor {skills.GetSkillFactor(def.m_skill):0.###}, rolls {min:0.###}..{max:0.###} (rolled {skills.GetRandomSkillFactor(def.m_skill):0.###}), next level {skills.GetSkill(def.m_skill).GetLevelPercentage() * 100f:0}%"));
            }
        };

        // /power NAME: take the forsaken power at its boss stone, then use it with the power key.
        Actions["/power"] = args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Say("/power: no local player."); return; }
            if (args.Length < 1) { Say("Usage: /power NAME (e.g. GP_Eikthyr)"); return; }
            string name = args[0];
            if (ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) == null)
            {
                Say("/power: no status effect named " + name);
                return;
            }
            player.SetGuardianPower(name);
            if (!player.StartGuardianPower() || !player.ActivateGuardianPower())
            {
                Say(CharacterText($"Forsaken power {name} is not ready (cooldown {player.m_guardianPowerCooldown:0.#} s)"));
                return;
            }
            StatusEffect effect = player.GetSEMan().GetStatusEffect(name.GetStableHashCode());
            Say(CharacterText($"Forsaken power {name} active for {(effect != null ? effect.m_ttl : 0f):0.#} s, cooldown {player.m_guardianPowerCooldown:0.#} s"));
        };

        // /attack [DAMAGE]: hit the nearest other character or destructible within 5 m (default 20 damage).
        Actions["/attack"] = args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Say("/attack: no local player."); return; }
            float damage = 20f;
            if (args.Length > 0 && !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out damage))
            {
                Say("Usage: /attack [DAMAGE]");
                return;
            }
            // 5 m to the object's position, plus half a metre for the object's own size.
            MonoBehaviour target = null;
            float best = 5.5f;
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!(behaviour is IDestructible) || behaviour.gameObject == player.gameObject) continue;
                float distance = Vector3.Distance(behaviour.transform.position, player.transform.position);
                if (distance > best) continue;
                best = distance;
                target = behaviour;
            }
            if (target == null) { Say("/attack: nothing to hit within 5 m."); return; }
            HitData hit = new HitData
            {
                m_point = target.transform.position + Vector3.up,
                m_dir = (target.transform.position - player.transform.position).normalized,
                m_hitType = HitData.HitType.PlayerHit,
            };
            hit.m_damage.m_blunt = damage;
            // The stand-in player fights unarmed (nothing equips a weapon); as the game's attack, a hit raises the skill.
            hit.m_skill = Skills.SkillType.Unarmed;
            hit.SetAttacker(player);
            string name = Utils.GetPrefabName(target.gameObject.name);
            Character character = target as Character;
            float maxHealth = character != null ? character.GetMaxHealth() : 0f;
            ((IDestructible)target).Damage(hit);
            player.RaiseSkill(hit.m_skill);
            if (character != null)
            {
                // A creature that died is already removed with its ZDO.
                ZNetView view = character.GetComponent<ZNetView>();
                bool gone = view == null || !view.IsValid();
                float health = gone ? 0f : character.GetHealth();
                string dead = gone || health <= 0f || character.IsDead() ? " (dead)" : "";
                Say(CharacterText($"Hit {name} for {damage:0.#} damage: health {health:0.#}/{maxHealth:0.#}{dead}"));
            }
            else
                Say(CharacterText($"Hit {name} ({target.GetType().Name}) for {damage:0.#} damage"));
        };
    }

    static string CharacterText(System.FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
