/*
 * Tracks two unlockable effects for the local player, keeps at most one of them active, and
 * applies their stat changes through Harmony patches. Fx holds the unlocked and switched-off id
 * sets, unlocks an effect when its required items show up, plays a short visual and sound, and
 * saves through RunSave. EffectStats reads Fx.Active and, on each Tick, clamps health, shifts the
 * stored max eitr and regenerates eitr by hand when no regen hook exists. The patches scale max
 * health, heal on melee and magic hits, and add the eitr bonus and regen. EquipDef resolves an
 * item's display label from the game's localization.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
/// <summary>
/// Shared static state for effect unlocks. After Import, Unlock or an enabling Toggle, at most one
/// effect stays active.
/// </summary>
public static class Fx
{
    public const string BatsId = "bats";
    public const string RavenId = "raven";

    /// <summary>
    /// Order matters: Import keeps the first enabled entry in this array and switches off the later
    /// ones.
    /// </summary>
    public static readonly FxDef[] All = new FxDef[]
    {
        new FxDef
        {
            // Unlocks only when every listed prefab name is in Equipment.Granted or Hidden.Got.
            Id = BatsId,
            Name = "Летучие мыши",
            Requires = new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "FistFenrirClaw" },
            Message = "Тьма дарует тебе силу",
            Sfx = "sfx_bat_alerted",
            Perks = "+2,5% скорости передвижения · +2% вампиризма (ближний бой и магия) · −15% максимального здоровья"
        },
        new FxDef { Id = RavenId, Name = "Ворон", Requires = null, Message = "Ворон выбрал тебя, твоя мудрость вознаграждена", Perks = "+50 Эйтра · +50% восстановления Эйтра · −30% магического урона" },
    };

    private static readonly HashSet<string> Unlocked = new HashSet<string>();
    /// <summary>
    /// Holds disabled ids. An id missing from Off counts as enabled even while it is locked, so
    /// Active checks both sets.
    /// </summary>
    private static readonly HashSet<string> Off = new HashSet<string>();
    /// <summary>
    /// Time.time before which Tick skips its requirement scan.
    /// </summary>
    private static float _nextCheck;

    public static bool IsUnlocked(string id) { return Unlocked.Contains(id); }
    public static bool IsEnabled(string id) { return !Off.Contains(id); }
    public static bool Active(string id) { return Unlocked.Contains(id) && !Off.Contains(id); }

    /// <summary>
    /// Locked ids are ignored. Enabling one effect switches off every other. Nothing is saved here.
    /// </summary>
    public static void Toggle(string id)
    {
        if (!Unlocked.Contains(id)) return;
        if (!Off.Contains(id)) Off.Add(id);
        else SetExclusive(id);
    }

    /// <summary>
    /// Clears the visuals of both effects whatever the id, then saves.
    /// </summary>
    public static void DebugLock(string id)
    {
        Unlocked.Remove(id);
        Off.Remove(id);
        BatFx.Clear();
        RavenFx.Clear();
        RunSave.Save();
    }

    /// <summary>
    /// With All holding bats and raven, SetExclusive("raven") leaves Off = {bats}.
    /// </summary>
    private static void SetExclusive(string id)
    {
        foreach (FxDef d in All) if (d.Id != id) Off.Add(d.Id);
        Off.Remove(id);
    }

    public static void DebugUnlock(string id, Player lp)
    {
        if (Unlocked.Contains(id)) return;
        Unlock(id, lp, silent: false);
    }

    /// <summary>
    /// Unlike DebugUnlock, this returns when the player is null and lets the caller suppress the
    /// message.
    /// </summary>
    public static void Grant(string id, Player lp, bool silent)
    {
        if (Unlocked.Contains(id) || lp == null) return;
        Unlock(id, lp, silent);
    }

    /// <summary>
    /// Results keep the order of All, not the order of unlocking.
    /// </summary>
    public static List<FxDef> UnlockedList()
    {
        var list = new List<FxDef>();
        foreach (FxDef d in All) if (Unlocked.Contains(d.Id)) list.Add(d);
        return list;
    }

    public static void Reset() { Unlocked.Clear(); Off.Clear(); BatFx.Clear(); }

    /// <summary>
    /// Appends to d's lists without clearing them first.
    /// </summary>
    public static void Export(RunData d)
    {
        d.FxUnlocked.AddRange(Unlocked);
        d.FxOff.AddRange(Off);
    }

    /// <summary>
    /// Replaces both sets from saved data, then enforces one active effect. For example, with both
    /// unlocked and Off empty, bats stays on and raven is added to Off.
    /// </summary>
    public static void Import(RunData d)
    {
        Unlocked.Clear(); Off.Clear();
        BatFx.Clear();
        foreach (string s in d.FxUnlocked) Unlocked.Add(s);
        foreach (string s in d.FxOff) Off.Add(s);
        bool firstEnabled = false;
        foreach (FxDef fx in All)
        {
            if (!Unlocked.Contains(fx.Id) || Off.Contains(fx.Id)) continue;
            if (firstEnabled) Off.Add(fx.Id);
            firstEnabled = true;
        }
    }

    /// <summary>
    /// Scans at most once per second. Effects with null Requires are never unlocked here, only
    /// through Grant or DebugUnlock.
    /// </summary>
    public static void Tick(Player lp)
    {
        if (lp == null || Time.time < _nextCheck) return;
        _nextCheck = Time.time + 1f;
        foreach (FxDef fx in All)
        {
            if (Unlocked.Contains(fx.Id)) continue;
            if (fx.Requires == null) continue;
            bool ok = true;
            foreach (string req in fx.Requires)
                if (!Equipment.Granted.Contains(req) && !Hidden.Got.Contains(req)) { ok = false; break; }
            if (ok) Unlock(fx.Id, lp);
        }
    }

    /// <summary>
    /// Unknown ids are ignored. The id becomes exclusive before the message and burst, and saving
    /// comes last.
    /// </summary>
    private static void Unlock(string id, Player lp, bool silent = false)
    {
        FxDef fx = null;
        foreach (FxDef d in All) if (d.Id == id) fx = d;
        if (fx == null) return;
        Unlocked.Add(id);
        SetExclusive(id);
        if (!silent) lp.Message(MessageHud.MessageType.Center, fx.Message);
        Burst(lp, fx);
        if (id == BatsId) BatFx.Burst();
        RunSave.Save();
    }

    /// <summary>
    /// Summon effect one metre above the player, and the optional sound half a metre higher.
    /// </summary>
    private static void Burst(Player lp, FxDef d)
    {
        Vector3 pos = lp.transform.position;
        SpawnTemp("fx_summon_start", pos + Vector3.up);
        if (d.Sfx != null) SpawnTemp(d.Sfx, pos + Vector3.up * 1.5f);
    }

    /// <summary>
    /// The force flag is raised only around Instantiate, and finally resets it even if Instantiate
    /// throws. TimedDestruction and ZNetView components are removed by type name and the copy is
    /// destroyed after five seconds. Any exception is swallowed.
    /// </summary>
    private static void SpawnTemp(string prefabName, Vector3 pos)
    {
        try
        {
            if (ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return;
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try
            {
                go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                if (c.GetType().Name == "TimedDestruction" || c.GetType().Name == "ZNetView")
                    UnityEngine.Object.Destroy(c);
            }
            UnityEngine.Object.Destroy(go, 5f);
        }
        catch { }
    }
}

/// <summary>
/// Multipliers: BatSpeed 1.025 is +2.5%, BatHealth 0.85 is −15%, BatLifesteal is a 2% share of
/// damage dealt, and RavenEitrRegen 1.5 is +50%.
/// </summary>
public static class EffectStats
{
    public const float BatSpeed = 1.025f;
    public const float BatLifesteal = 0.02f;
    public const float BatHealth = 0.85f;
    public const float RavenEitrBonus = 50f;
    public const float RavenEitrRegen = 1.5f;
    public const float RavenMagicDamage = 0.7f;
    public const float FallbackEitrPerSecond = 1f;

    /// <summary>
    /// Set by the Prepare methods of the eitr patches, depending on which game methods exist.
    /// </summary>
    public static bool EitrSetHooked;
    public static bool EitrRegenHooked;

    private static readonly FieldInfo EitrField = AccessTools.Field(typeof(Player), "m_eitr");
    private static readonly MethodInfo MaxEitrMethod = AccessTools.Method(typeof(Player), "GetMaxEitr");
    private static readonly MethodInfo GetEitrMethod = AccessTools.Method(typeof(Player), "GetEitr");
    private static readonly FieldInfo MaxEitrField = AccessTools.Field(typeof(Player), "m_maxEitr");
    /// <summary>
    /// The amount currently added to m_maxEitr, so Tick and the SetMaxEitr prefix can apply only
    /// the difference.
    /// </summary>
    public static float AppliedEitrBonus;
    private static bool _loggedInfo;
    private static bool _loggedFallback;

    public static bool Bats { get { return Fx.Active(Fx.BatsId); } }
    public static bool Raven { get { return Fx.Active(Fx.RavenId); } }

    /// <summary>
    /// Compares skill enum names as strings.
    /// </summary>
    public static bool IsMagic(HitData hit)
    {
        string skill = hit.m_skill.ToString();
        return skill == "ElementalMagic" || skill == "BloodMagic";
    }

    /// <summary>
    /// Checks run in order: bow or crossbow counts as ranged, magic never does, a hit inside
    /// Projectile.OnHit counts as ranged, then a bool m_ranged field if one exists. Failing all of
    /// these, it counts as ranged beyond 6 metres from the local player.
    /// </summary>
    public static bool IsRanged(HitData hit, Character target)
    {
        string skill = hit.m_skill.ToString();
        if (skill == "Bows" || skill == "Crossbows") return true;
        if (IsMagic(hit)) return false;
        if (ProjectileHitPatch.Active) return true;
        FieldInfo f = AccessTools.Field(typeof(HitData), "m_ranged");
        if (f != null && f.FieldType == typeof(bool)) return (bool)f.GetValue(hit);
        Player lp = Player.m_localPlayer;
        return lp != null && target != null && Vector3.Distance(lp.transform.position, target.transform.position) > 6f;
    }

    public static void Tick(Player lp)
    {
        if (lp == null) return;
        try
        {
            // Lowers health when the maximum drops. For example, at 100 of 100, enabling bats
            // makes the maximum 85 and health is cut to 85.
            float max = lp.GetMaxHealth();
            if (lp.GetHealth() > max && max > 0f) lp.SetHealth(max);

            // Shifting the field directly is only done while the SetMaxEitr prefix is active,
            // because otherwise the GetMaxEitr postfix adds the bonus.
            if (MaxEitrField != null && EitrSetHooked)
            {
                float need = Raven ? RavenEitrBonus : 0f;
                if (!Mathf.Approximately(need, AppliedEitrBonus))
                {
                    // The field is shifted by the change in bonus, not by the bonus itself. For
                    // example, with the field at 100 and nothing applied, enabling Raven makes it
                    // 150. Disabling it later makes it 100 again, never below 0. SetMaxEitr
                    // records what its own call applied, so a reset in between is not shifted twice.
                    MaxEitrField.SetValue(lp, Mathf.Max(0f, (float)MaxEitrField.GetValue(lp) + need - AppliedEitrBonus));
                    AppliedEitrBonus = need;
                }
            }

            if (MaxEitrMethod == null || GetEitrMethod == null) return;
            float maxEitr = (float)MaxEitrMethod.Invoke(lp, null);
            float eitr = (float)GetEitrMethod.Invoke(lp, null);
            if (Raven && !_loggedInfo)
            {
                _loggedInfo = true;
                Debug.Log("ValheimRogue: Эйтр ворона: максимум " + maxEitr + ", поле " + (MaxEitrField != null ? MaxEitrField.GetValue(lp) : "нет") +
                    ", сейчас " + eitr + ", SetMaxEitr " + EitrSetHooked + ", регенерация " + EitrRegenHooked);
            }
            if (EitrField == null) return;
            // Fallback regen adds FallbackEitrPerSecond times the frame's deltaTime on each call,
            // capped at the maximum.
            if (Raven && !EitrRegenHooked && eitr < maxEitr)
            {
                if (!_loggedFallback)
                {
                    _loggedFallback = true;
                    Debug.Log("ValheimRogue: регенерация Эйтра ворона идёт запасным способом");
                }
                EitrField.SetValue(lp, Mathf.Min(maxEitr, eitr + FallbackEitrPerSecond * Time.deltaTime));
            }
            else if (eitr > maxEitr)
            {
                // Trims eitr that is above a lowered maximum, as when Raven is switched off and
                // 150 drops to 100.
                EitrField.SetValue(lp, maxEitr);
            }
        }
        catch { }
    }
}

/// <summary>
/// Scales the local player's maximum health by 0.85 while bats is active. Other characters are
/// untouched.
/// </summary>
[HarmonyPatch(typeof(Character), "GetMaxHealth")]
public static class BatHealthPatch
{
    private static void Postfix(Character __instance, ref float __result)
    {
        if (!EffectStats.Bats) return;
        if (__instance != Player.m_localPlayer) return;
        __result *= EffectStats.BatHealth;
    }
}

[HarmonyPatch(typeof(Character), "Damage")]
public static class BatLifestealPatch
{
    /// <summary>
    /// Health before the hit is passed to the postfix through __state.
    /// </summary>
    private static void Prefix(Character __instance, ref float __state)
    {
        __state = __instance != null ? __instance.GetHealth() : 0f;
    }

    /// <summary>
    /// Heals 2% of the health actually lost, skipping self-hits and ranged hits. Health is floored
    /// at 0, so a 50-health target driven to −10 counts 50 and heals 1.
    /// </summary>
    private static void Postfix(Character __instance, HitData hit, float __state)
    {
        try
        {
            if (!EffectStats.Bats || hit == null || __instance == null) return;
            Player lp = Player.m_localPlayer;
            if (lp == null || __instance == lp || hit.GetAttacker() != lp) return;
            if (EffectStats.IsRanged(hit, __instance)) return;
            float dealt = __state - Mathf.Max(__instance.GetHealth(), 0f);
            if (dealt > 0f) lp.Heal(dealt * EffectStats.BatLifesteal, true);
        }
        catch { }
    }
}

/// <summary>
/// Applies only when Player.SetMaxEitr exists, and Prepare records that in EitrSetHooked.
/// </summary>
[HarmonyPatch]
public static class RavenSetMaxEitrPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Player), "SetMaxEitr");
    }

    private static bool Prepare()
    {
        EffectStats.EitrSetHooked = TargetMethod() != null;
        return EffectStats.EitrSetHooked;
    }

    private static void Prefix(Player __instance, ref float __0)
    {
        // Runs before the Raven check, so a reset while Raven is off records 0 and Tick does not
        // subtract a bonus the game has already dropped.
        if (__instance == Player.m_localPlayer) EffectStats.AppliedEitrBonus = EffectStats.Raven ? EffectStats.RavenEitrBonus : 0f;
        if (!EffectStats.Raven) return;
        if (__instance != Player.m_localPlayer) return;
        __0 += EffectStats.RavenEitrBonus;
    }
}

[HarmonyPatch]
public static class RavenMaxEitrPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Player), "GetMaxEitr");
    }

    private static bool Prepare()
    {
        // Applies only when SetMaxEitr is absent, so the bonus is never added by both patches.
        return AccessTools.Method(typeof(Player), "SetMaxEitr") == null && TargetMethod() != null;
    }

    private static void Postfix(Player __instance, ref float __result)
    {
        if (!EffectStats.Raven) return;
        if (__instance != Player.m_localPlayer) return;
        __result += EffectStats.RavenEitrBonus;
    }
}

[HarmonyPatch]
public static class RavenEitrRegenPatch
{
    /// <summary>
    /// Identifies which character owns the status-effect manager.
    /// </summary>
    private static readonly FieldInfo CharField = AccessTools.Field(typeof(SEMan), "m_character");

    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(SEMan), "ModifyEitrRegen");
    }

    private static bool Prepare()
    {
        // The assignment also records whether the fallback regen in EffectStats.Tick is needed.
        return EffectStats.EitrRegenHooked = TargetMethod() != null;
    }

    private static void Postfix(SEMan __instance, ref float __0)
    {
        if (!EffectStats.Raven || CharField == null) return;
        Player lp = Player.m_localPlayer;
        if (lp == null || CharField.GetValue(__instance) != lp) return;
        // Multiplies the local player's eitr regen factor by 1.5.
        __0 *= EffectStats.RavenEitrRegen;
    }
}

/// <summary>
/// Active is true only while Projectile.OnHit runs, so damage dealt inside it counts as ranged. The
/// finalizer clears the flag even if OnHit throws.
/// </summary>
[HarmonyPatch]
public static class ProjectileHitPatch
{
    public static bool Active;

    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Projectile), "OnHit");
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    private static void Prefix()
    {
        Active = true;
    }

    private static void Finalizer()
    {
        Active = false;
    }
}

/// <summary>
/// Label prefers the item's localized in-game name and falls back to the assigned label.
/// </summary>
public class EquipDef {
    public string Prefab;
    public string Description;
    public bool Armor, Bow, Magic, NoDrop;
    private string _label;
    private string _gameName;
    /// <summary>
    /// A null _gameName means not looked up yet. An empty string means the lookup failed and is not
    /// retried. Null is returned while ObjectDB or Localization is missing, so the lookup is tried
    /// again later.
    /// </summary>
    public string Label { get { if (_gameName == null) _gameName = LookupGameName(); return !string.IsNullOrEmpty(_gameName) ? _gameName : _label; } set { _label = value; } }

    private string LookupGameName()
    {
        try
        {
            if (ObjectDB.instance == null || Localization.instance == null) return null;
            GameObject go = ObjectDB.instance.GetItemPrefab(Prefab);
            if (go == null) return "";
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null) return "";
            string name = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
            // Names still starting with "$" or "[" are treated as unlocalized.
            if (string.IsNullOrEmpty(name) || name.StartsWith("$") || name.StartsWith("[")) return "";
            return name;
        }
        catch { return ""; }
    }
}

}
