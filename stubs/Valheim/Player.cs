// Stand-in for Valheim's Player and PlayerProfile (game classes), written for HeimToolz's tests; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
    }

    public static Player m_localPlayer;
    // Every message shown to any player (Message), oldest first.
    public static List<string> s_messages = new List<string>();

    public long m_playerID;
    public string m_playerName = "";

    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_staminaRegenTimer;
    public float m_eitr;
    public float m_maxEitr = 100f;
    public float m_eiterRegen = 2f;

    public List<Food> m_foods = new List<Food>();
    public float m_foodUpdateTimer;
    public float m_foodRegenTimer;

    public float m_maxCarryWeight = 300f;
    public float m_guardianPowerCooldown;
    public StatusEffect m_guardianSE;
    // Number of times the body of ActivateGuardianPower ran.
    public int m_guardianPowerActivations;

    public bool m_teleporting;
    public Ship m_controlledShip;
    public CraftingStation m_currentStation;

    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public bool m_noPlacementCost;
    public float m_placeDelay = 0.6f;
    public float m_removeDelay = 0.25f;
    // Delays UpdatePlacement read from m_placeDelay / m_removeDelay on its last call.
    public float lastDelay;
    public float lastRemoveDelay;
    public float m_lastToolUseTime = -1000f;
    public float m_buildStamina = 10f;
    public List<Piece> m_availablePieces = new List<Piece>();
    public GameObject m_lastPlacedObject;
    // Item counts HaveRequirements / HaveRequirementItems saw on their last call, by item name.
    public Dictionary<string, int> m_lastRequirementCounts = new Dictionary<string, int>();

    // What SetControls received on its last call.
    public Vector3 m_lastMoveDir;
    public bool m_lastAttack;
    public bool m_lastAttackHold;
    public bool m_lastSecondaryAttack;
    public bool m_lastSecondaryAttackHold;
    public bool m_lastBlock;
    public bool m_lastBlockHold;
    public bool m_lastJump;
    public bool m_lastCrouch;
    public bool m_lastRun;
    public bool m_lastAutoRun;
    public bool m_lastDodge;
    public int m_setControlsCalls;

    public string m_lastMessage;
    public MessageHud.MessageType m_lastMessageType;

    protected override void Awake()
    {
        base.Awake();
        if (GetComponent<Skills>() == null) gameObject.AddComponent<Skills>();
        m_skills = GetComponent<Skills>();
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long id, string name)
    {
        m_playerID = id;
        m_playerName = name;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_lastMessage = msg;
        m_lastMessageType = type;
        s_messages.Add(msg);
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- stamina, eitr, food ----

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + v);
    }

    // Stamina comes back after the regen delay; eitr refills at m_eiterRegen per second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer = Mathf.Max(0f, m_staminaRegenTimer - dt);
        else if (m_stamina < GetMaxStamina()) m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + m_staminaRegen * dt);
        if (m_eitr < m_maxEitr) m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eiterRegen * dt);
        GetSEMan().Update(dt);
    }

    // Foods burn down (once a second, or at once when forced); every 10 s of regen timer the foods heal their m_foodRegen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer >= 1f || forceUpdate)
        {
            float elapsed = m_foodUpdateTimer;
            m_foodUpdateTimer = 0f;
            for (int i = m_foods.Count - 1; i >= 0; i--)
            {
                m_foods[i].m_time -= elapsed;
                if (m_foods[i].m_time <= 0f) m_foods.RemoveAt(i);
            }
        }
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer >= 10f)
        {
            m_foodRegenTimer = 0f;
            float regen = 0f;
            foreach (Food food in m_foods)
            {
                if (food.m_item != null && food.m_item.m_shared != null) regen += food.m_item.m_shared.m_foodRegen;
            }
            if (regen > 0f) Heal(regen, true);
        }
    }

    /// <summary>
    /// Eating a food already in the list always passes here and refreshes its timer. The game
    /// refuses it until that food has partly burned down.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || item.m_shared.m_food <= 0f) return false;
        foreach (Food food in m_foods)
        {
            if (food.m_name == item.m_shared.m_name) return true;
        }
        return m_foods.Count < 3;
    }

    // Adds (or refreshes) a food entry; at most three foods at once.
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item)) return false;
        foreach (Food food in m_foods)
        {
            if (food.m_name != item.m_shared.m_name) continue;
            food.m_item = item;
            food.m_time = item.m_shared.m_foodBurnTime;
            return true;
        }
        m_foods.Add(new Food
        {
            m_name = item.m_shared.m_name,
            m_item = item,
            m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina
        });
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null) return false;
        if (checkWorldLevel && item.m_worldLevel > Game.m_worldLevel) return false;
        return CanEat(item);
    }

    // Eats the item and takes one of it from the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        if (!EatFood(item)) return false;
        if (inventory != null) inventory.RemoveOneItem(item);
        return true;
    }

    // Food is eaten; anything else is equipped, or unequipped when it already is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return false;
        if (item.m_shared.m_food > 0f) return ConsumeItem(inventory, item, false);
        if (IsItemEquiped(item))
        {
            UnequipItem(item);
            return true;
        }
        return EquipItem(item);
    }

    // ---- stats read by features ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float weight = m_maxCarryWeight;
        foreach (StatusEffect effect in GetSEMan().GetStatusEffects())
        {
            if (effect is SE_Stats stats) weight += stats.m_addMaxCarryWeight;
        }
        return weight;
    }

    private float GetSpeedModifier()
    {
        float modifier = 0f;
        foreach (StatusEffect effect in GetSEMan().GetStatusEffects())
        {
            if (effect is SE_Stats stats) modifier += stats.m_speedModifier;
        }
        return modifier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor()
    {
        return 1f + GetSpeedModifier();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor()
    {
        return 1f + GetSpeedModifier();
    }

    // Starts the guardian power's status effect and its cooldown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        m_guardianPowerActivations++;
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null) return false;
        GetSEMan().AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Ship GetControlledShip()
    {
        return m_controlledShip;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    // Direction from origin to the point the player looks at (50 m along the look direction from the eye).
    public Vector3 GetAimDir(Vector3 origin)
    {
        if (m_eye == null) return m_lookDir.normalized;
        Vector3 target = m_eye.position + m_lookDir.normalized * 50f;
        return (target - origin).normalized;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only records the inputs and sets m_blocking from blockHold. No movement, attack, jump,
        // crouch or dodge follows, unlike the game's SetControls.
        m_setControlsCalls++;
        m_lastMoveDir = movedir;
        m_lastAttack = attack;
        m_lastAttackHold = attackHold;
        m_lastSecondaryAttack = secondaryAttack;
        m_lastSecondaryAttackHold = secondaryAttackHold;
        m_lastBlock = block;
        m_lastBlockHold = blockHold;
        m_lastJump = jump;
        m_lastCrouch = crouch;
        m_lastRun = run;
        m_lastAutoRun = autoRun;
        m_lastDodge = dodge;
        m_blocking = blockHold;
    }

    // ---- building ----

    protected override void OnEquipmentChanged()
    {
        m_buildPieces = m_rightItem != null && m_rightItem.m_shared != null ? m_rightItem.m_shared.m_buildPieces : null;
    }

    public bool InPlaceMode()
    {
        return m_buildPieces != null && m_rightItem != null && m_rightItem.m_shared != null && m_rightItem.m_shared.m_buildPieces != null;
    }

    public Piece GetSelectedPiece()
    {
        if (m_buildPieces == null) return null;
        object selected = m_buildPieces.GetSelectedPiece();
        if (selected is Piece piece) return piece;
        if (selected is GameObject go) return go.GetComponent<Piece>();
        return null;
    }

    public void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces == null || m_buildPieces.m_pieces == null) return;
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && (piece.m_enabled || m_noPlacementCost)) m_availablePieces.Add(piece);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBuildStamina()
    {
        if (m_rightItem != null && m_rightItem.m_shared != null && m_rightItem.m_shared.m_attack != null && m_rightItem.m_shared.m_attack.m_attackStamina > 0f)
            return m_rightItem.m_shared.m_attack.m_attackStamina;
        return m_buildStamina;
    }

    // Places the selected piece with the primary button, at most once per place delay.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        lastDelay = m_placeDelay;
        lastRemoveDelay = m_removeDelay;
        if (!takeInput || !InPlaceMode()) return;
        if (Time.time - m_lastToolUseTime < lastDelay) return;
        if (!Input.GetMouseButton(0)) return;
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        m_lastToolUseTime = Time.time;
        if (TryPlacePiece(piece)) UseStamina(GetBuildStamina());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + transform.forward * 2f;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : Quaternion.identity;
        if (!PlacePiece(piece, pos, rot, true, m_noPlacementCost)) return false;
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 1, -1, 1);
        return true;
    }

    // Puts a copy of the piece's object into the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated)
    {
        // doAttack and cheated are ignored, and no creator is set on the copy. The game's
        // PlacePiece records the placing player as creator.
        if (piece == null) return false;
        m_lastPlacedObject = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        return m_lastPlacedObject != null;
    }

    private int CountForRequirement(Piece.Requirement req)
    {
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        int have = GetInventory().CountItems(name, -1, true);
        m_lastRequirementCounts[name] = have;
        return have;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        m_lastRequirementCounts.Clear();
        // IsKnown always passes here. The game checks the player's known materials in that mode.
        if (mode == RequirementMode.IsKnown || m_noPlacementCost || piece.m_resources == null) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            int have = CountForRequirement(req);
            int need = mode == RequirementMode.CanAlmostBuild ? 1 : req.GetAmount(1);
            if (have < need) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        if (m_noPlacementCost) return true;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    // Discover: one of each is enough; otherwise GetAmount(qualityLevel) x amount of each.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (piece == null) return false;
        m_lastRequirementCounts.Clear();
        if (piece.m_resources == null) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            int have = CountForRequirement(req);
            int need = discover ? 1 : req.GetAmount(qualityLevel) * amount;
            if (need > 0 && have < need) return false;
        }
        return true;
    }

    // Takes GetAmount(qualityLevel) x multiplier of each requirement from the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        if (requirements == null) return;
        foreach (Piece.Requirement req in requirements)
        {
            if (req == null || req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, false);
        }
    }
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks { get; set; }
}
