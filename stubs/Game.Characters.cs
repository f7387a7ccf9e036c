// Stand-in for the game's characters: Character, Humanoid and Player with health, damage, death,
// status effects, a simple walk and fall, the inventory and item pickup and drop; the creature AI
// hooks that the plugin patches. Plain rules, enough for the plugin's patches to act on what the
// game would do; every method that a patch targets exists with the shape the patch expects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Spears, Bows, Crossbows, Unarmed, ElementalMagic, BloodMagic }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public bool m_ranged;
    public float m_backstabBonus = 1f;
    public float m_pushForce;
    public Vector3 m_point, m_dir;
    public Character m_attacker;

    /// <summary>The attacker while it still exists.</summary>
    public Character GetAttacker() { return m_attacker != null ? m_attacker : null; }
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public int m_nameHash;

    public int NameHash() { return m_nameHash != 0 ? m_nameHash : name.GetStableHashCode(); }
    public bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
}

/// <summary>A character's status effects, copied from the ones ObjectDB holds, and the cost hooks.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.m_time = 0f;
            return have;
        }
        if (ObjectDB.instance == null) return null;
        foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
        {
            if (se == null || se.NameHash() != nameHash) continue;
            StatusEffect copy = UnityEngine.Object.Instantiate(se, (Transform)null);
            copy.m_time = 0f;
            m_statusEffects.Add(copy);
            return copy;
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    public void RemoveStatusEffect(StatusEffect se, bool quiet = false) { m_statusEffects.Remove(se); }

    /// <summary>Ages the effects and drops the ones whose time is up.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.IsDone());
    }

    // The stand-in's status effects change no costs, speeds or regeneration, so these keep the
    // value they are given, as the game does with no effect active.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { if (minZero && staminaUse < 0f) staminaUse = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, bool minZero = true) { if (minZero && drain < 0f) drain = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { if (minZero && staminaUse < 0f) staminaUse = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { if (minZero && staminaUse < 0f) staminaUse = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrRegen) { if (eitrRegen < 0f) eitrRegen = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed) { if (speed < 0f) speed = 0f; }
}

public class Character : MonoBehaviour
{
    public const float Gravity = 9.81f;
    public string m_name = "";
    /// <summary>Base maximum health.</summary>
    public float m_health = 100f;
    public int m_level = 1;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    protected float m_hitPoints;
    protected bool m_tamed;
    protected bool m_onGround = true;
    protected bool m_run;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir;
    protected float m_maxAirAltitude;
    protected HitData m_lastHit;
    protected Rigidbody m_body;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_hitPoints = m_health;
        m_seman = new SEMan(this);
        m_body = GetComponent<Rigidbody>();
        m_maxAirAltitude = transform.position.y;
    }

    public static List<Character> GetAllCharacters()
    {
        return new List<Character>(UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None));
    }

    public bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public bool IsPlayer() { return this is Player; }
    public int GetLevel() { return m_level; }
    public float GetHealth() { return m_hitPoints; }
    public void SetHealth(float health) { m_hitPoints = health; }
    public bool IsDead() { return m_hitPoints <= 0f; }
    public bool IsOnGround() { return m_onGround; }
    public SEMan GetSEMan() { return m_seman; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealth() { return m_health; }

    public void Heal(float hp, bool showText = true)
    {
        if (!IsDead()) m_hitPoints = Mathf.Min(m_hitPoints + hp, GetMaxHealth());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() { return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name; }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        m_lookDir = dir;
        if (dir.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(dir);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>The game sends the hit to the character's owner, which applies it in RPC_Damage.</summary>
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    /// <summary>Applies the hit; a creature hit for the first time, still unaware, takes the backstab bonus.</summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (hit.m_backstabBonus > 1f && m_lastHit == null && !IsPlayer()) damage *= hit.m_backstabBonus;
        m_lastHit = hit;
        m_hitPoints -= damage;
        if (m_hitPoints <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>
    /// Walks along the move direction at a speed the status effects may change, ages the status
    /// effects, and with a body falls under gravity; a landing from more than 4 m is a fall hit.
    /// </summary>
    protected virtual void FixedUpdate()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        float speed = m_run ? m_runSpeed : m_walkSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed);
        Vector3 pos = transform.position + m_moveDir * (speed * dt);
        if (m_body != null)
        {
            Vector3 v = m_body.velocity;
            float floor = FloorHeight(pos);
            if (!m_onGround || pos.y > floor + 0.05f) v.y -= Gravity * dt;
            pos.y += v.y * dt;
            if (pos.y <= floor)
            {
                pos.y = floor;
                v.y = 0f;
                float fall = m_maxAirAltitude - floor;
                bool landed = !m_onGround;
                m_onGround = true;
                m_maxAirAltitude = floor;
                if (landed && fall > 4f)
                    Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = (fall - 4f) * 8f }, m_hitType = HitData.HitType.Fall, m_point = pos });
            }
            else
            {
                m_onGround = false;
                m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
            }
            m_body.velocity = v;
        }
        transform.position = pos;
    }

    /// <summary>The ground, or the swimming depth where the water is deeper.</summary>
    protected virtual float FloorHeight(Vector3 p)
    {
        if (ZoneSystem.instance == null) return 0f;
        return Mathf.Max(ZoneSystem.instance.GetGroundHeight(p), ZoneSystem.instance.m_waterLevel - Player.SwimDepth);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }

    /// <summary>
    /// Takes as much of the ground item as fits. True when all of it was taken and the item left
    /// the ground; false when none or only part of it fitted.
    /// </summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null) return false;
        int taken = m_inventory.AddPart(drop.m_itemData, drop.m_itemData.m_stack);
        if (taken < drop.m_itemData.m_stack)
        {
            drop.m_itemData.m_stack -= taken;
            return false;
        }
        UnityEngine.Object.Destroy(go);
        return true;
    }

    /// <summary>Drops an amount of an inventory item on the ground in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.RemoveItem(item, amount)) return false;
        if (item == m_rightItem && !inventory.ContainsItem(item)) m_rightItem = null;
        if (item == m_leftItem && !inventory.ContainsItem(item)) m_leftItem = null;
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }

    /// <summary>Equips the item: a shield in the left hand, anything else in the right.</summary>
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null || !inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        else m_rightItem = item;
        return true;
    }
}

public class Player : Humanoid
{
    /// <summary>How far below the water surface a swimmer floats.</summary>
    public const float SwimDepth = 1.5f;
    public static Player m_localPlayer;

    public readonly List<string> m_messages = new List<string>();
    public float m_maxCarryWeight = 300f;
    public float m_baseEitr;
    public float m_eitrRegen = 1f;
    public Ship m_standingOnShip;
    public Ship m_controlledShip;
    public bool m_inShelter, m_inInterior, m_teleporting, m_attached;
    protected float m_eitr;
    protected float m_maxEitr;
    protected float m_lookYaw;
    protected float m_foodUpdateTimer;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
        System.Console.WriteLine("[" + type + "] " + msg);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool sound)
    {
        Message(type, msg, amount, icon);
    }

    public Ship GetStandingOnShip() { return m_standingOnShip; }
    public Ship GetControlledShip() { return m_controlledShip; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool IsAttached() { return m_attached; }
    public bool InShelter() { return m_inShelter; }
    public bool InInterior() { return m_inInterior; }

    public bool IsSwimming()
    {
        if (ZoneSystem.instance == null || m_standingOnShip != null) return false;
        float surface = ZoneSystem.instance.m_waterLevel;
        Vector3 p = transform.position;
        return p.y < surface - 1f && ZoneSystem.instance.GetGroundHeight(p) < p.y - 0.1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() { return m_maxCarryWeight; }

    /// <summary>False while a chat, the console or a game window has the keyboard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        bool typing = Chat.instance != null && Chat.instance.HasFocus();
        return !typing && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible();
    }

    public float GetEitr() { return m_eitr; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxEitr() { return m_maxEitr; }
    public void SetMaxEitr(float eitr, bool flashBar) { m_maxEitr = eitr; }

    /// <summary>Turns the player by the mouse movement.</summary>
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x;
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
    }

    /// <summary>Uses the item in hotbar slot 1 to 8, the first eight inventory places.</summary>
    public void UseHotbarItem(int index)
    {
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        if (index >= 1 && index <= 8 && index <= items.Count) UseItem(m_inventory, items[index - 1], false);
    }

    /// <summary>Mouse look and the hotbar keys 1 to 8.</summary>
    protected virtual void Update()
    {
        if (this != m_localPlayer) return;
        SetMouseLook(new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")));
        if (!TakeInput()) return;
        for (int i = 0; i < 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) UseHotbarItem(i + 1);
    }

    /// <summary>Food eitr once a second and its regeneration, then WASD movement for the local player.</summary>
    protected override void FixedUpdate()
    {
        m_foodUpdateTimer += Time.deltaTime;
        if (m_foodUpdateTimer >= 1f)
        {
            m_foodUpdateTimer -= 1f;
            SetMaxEitr(m_baseEitr, false);
        }
        float regen = m_eitrRegen;
        m_seman.ModifyEitrRegen(ref regen);
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + regen * Time.deltaTime);
        if (this == m_localPlayer)
        {
            Vector3 dir = Vector3.zero;
            if (TakeInput())
            {
                if (Input.GetKey(KeyCode.W)) dir += transform.forward;
                if (Input.GetKey(KeyCode.S)) dir -= transform.forward;
                if (Input.GetKey(KeyCode.D)) dir += transform.right;
                if (Input.GetKey(KeyCode.A)) dir -= transform.right;
            }
            SetMoveDir(dir.normalized);
        }
        base.FixedUpdate();
    }

    /// <summary>On a ship the deck holds the player up.</summary>
    protected override float FloorHeight(Vector3 p)
    {
        return m_standingOnShip != null ? m_standingOnShip.transform.position.y + 1f : base.FloorHeight(p);
    }
}

/// <summary>Creature AI: the closest character on the other side.</summary>
public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;

    public Character FindEnemy()
    {
        Character self = GetComponent<Character>();
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == self || c.IsDead() || self == null) continue;
            bool friend = (c.IsPlayer() || c.IsTamed()) == (self.IsPlayer() || self.IsTamed());
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (!friend && d < bestDist) { best = c; bestDist = d; }
        }
        return best;
    }
}

/// <summary>A young creature that turns into its grown prefab once its grow time has passed.</summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    private float m_spawnTime;

    private void Awake() { m_spawnTime = Time.time; }
    private void Update() { GrowUpdate(); }

    public void GrowUpdate()
    {
        if (m_grownPrefab == null || Time.time - m_spawnTime < m_growTime) return;
        UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Tameable : MonoBehaviour
{
    public string GetHoverText()
    {
        Character c = GetComponent<Character>();
        return (c != null ? Localization.instance.Localize(c.m_name) : "") + " ( tame )";
    }
}

/// <summary>A projectile: damage for the character it hits, from its owner.</summary>
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public Character m_owner;

    public void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        Character target = collider != null ? collider.GetComponent<Character>() : null;
        if (target != null)
            target.Damage(new HitData { m_damage = m_damage, m_skill = m_skill, m_attacker = m_owner, m_point = hitPoint, m_ranged = true });
        UnityEngine.Object.Destroy(gameObject);
    }
}
