using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Counts live in PlayerPrefs under one key per item and location,
/// inv_&lt;location&gt;_&lt;type&gt;. Bag slots are the locations bag_0 to bag_3. The hub is one
/// aggregate location.
/// </summary>
public class InventoryManager : MonoBehaviour
{
    public static InventoryManager Instance { get; private set; }

    private const string PET_KEY = "pet_slot_type";
    private const string BAG_KEY = "bag_slot_type";

    // Hub aggregate bucket.
    public const string LocHub = "hub";
    /// <summary>
    /// BagSlotOf parses these names back by skipping the 4-character "bag_" prefix, so the two
    /// formats must stay in step. For example, LocBag(2) gives "bag_2" and BagSlotOf("bag_2") gives
    /// 2.
    /// </summary>
    public static string LocBag(int slotIndex) => "bag_" + slotIndex;

    // Total bag slots ever reachable, regardless of equipped tier — sized for Tier4.
    public const int MaxBagSlotsEver = 4;

    private PlayerHealth cachedPlayerHealth;

    // Session-scoped pending overflow: items that dropped while all matching
    // bag slots were full. Display-only — never synced to Supabase. At extract each unit
    // is stored in the hub if it fits, otherwise sold for cores.
    private readonly Dictionary<ShopItemType, int> pendingOverflow = new Dictionary<ShopItemType, int>();

    public System.Action OnPendingOverflowChanged;

    /// <summary>
    /// Only the first instance is kept; any later one destroys its own GameObject. Load and the
    /// deferred reconcile run once per surviving instance.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            Load();
            StartCoroutine(DeferredReconcileBags());
            // Retire the quest_* PlayerPrefs keys (single pass per install, gated by
            // a one-bit sentinel).
            if (!PlayerPrefs.HasKey("quest_pp_retired_v1"))
            {
                // Deletes every quest_<type> key and then sets the sentinel. The sentinel stops
                // this pass from running again, even after AddQuestSample writes those same keys
                // later.
                foreach (QuestSampleType qt in System.Enum.GetValues(typeof(QuestSampleType)))
                {
                    if (qt == QuestSampleType.None) continue;
                    string questKey = "quest_" + qt.ToString();
                    if (PlayerPrefs.HasKey(questKey)) PlayerPrefs.DeleteKey(questKey);
                }
                PlayerPrefs.SetInt("quest_pp_retired_v1", 1);
                PlayerPrefs.Save();
            }
        }
        else
        {
            Destroy(gameObject);
        }
    }

    // One-frame delay so a fresh Supabase sync can land before
    // reconcile drives bag visuals.
    private IEnumerator DeferredReconcileBags()
    {
        yield return null;
        ReconcileBagsToProgression();
        if (MetaProgression.Instance != null)
            MetaProgression.Instance.OnCreditedLevelChanged += OnCreditedLevelChanged;
    }

    /// <summary>
    /// Bag tiers are regranted on every level change. This is safe because
    /// ReconcileBagsToProgression only grants missing tiers and only upgrades.
    /// </summary>
    private void OnCreditedLevelChanged(int newLevel)
    {
        ReconcileBagsToProgression();
    }

    /// <summary>
    /// Unsubscribes so MetaProgression never calls back into a destroyed instance. Clears the
    /// singleton only if this object holds it.
    /// </summary>
    private void OnDestroy()
    {
        if (MetaProgression.Instance != null)
            MetaProgression.Instance.OnCreditedLevelChanged -= OnCreditedLevelChanged;
        if (Instance == this) Instance = null;
    }

    public int GetPendingOverflowCount(ShopItemType type)
    {
        if (type == ShopItemType.Empty) return 0;
        return pendingOverflow.TryGetValue(type, out int n) ? n : 0;
    }

    /// <summary>
    /// Returns a copy, so callers can change it without touching the live pending overflow.
    /// </summary>
    public Dictionary<ShopItemType, int> GetPendingOverflowSnapshot()
    {
        return new Dictionary<ShopItemType, int>(pendingOverflow);
    }

    public int GetPendingOverflowTotal()
    {
        int total = 0;
        foreach (var kv in pendingOverflow) total += kv.Value;
        return total;
    }

    /// <summary>
    /// Zero or negative amounts and the Empty type are ignored, so listeners are only told about
    /// real changes.
    /// </summary>
    private void AddPendingOverflow(ShopItemType type, int amount)
    {
        if (type == ShopItemType.Empty || amount <= 0) return;
        pendingOverflow.TryGetValue(type, out int current);
        pendingOverflow[type] = current + amount;
        OnPendingOverflowChanged?.Invoke();
    }

    public void ClearPendingOverflow()
    {
        if (pendingOverflow.Count == 0) return;
        pendingOverflow.Clear();
        OnPendingOverflowChanged?.Invoke();
    }

    // Called on every successful Extract path. Walks pendingOverflow, attempts to
    // store each unit in the hub inventory, and sells whatever still doesn't fit
    // at potionSellPrice each.
    public void DrainOverflowAtExtract()
    {
        // The sell price falls back to 200 when no balance config exists. For example, 3 unsold
        // units with potionSellPrice 200 give 600 cores.
        if (pendingOverflow.Count == 0) return;
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        int sellPrice = balance != null ? balance.potionSellPrice : 200;
        int wave = WaveManager.Instance != null ? WaveManager.Instance.CurrentWave : 0;
        int totalSold = 0;
        int totalStored = 0;

        // Snapshot keys so we can mutate the dictionary as we drain.
        var keys = new List<ShopItemType>(pendingOverflow.Keys);
        // Units are stored one at a time until the hub reaches its cap. The rest of that type is
        // sold. For example, a hub at 97 of 99 with 5 pending stores 2 and sells 3.
        foreach (var type in keys)
        {
            int count = pendingOverflow[type];
            int stored = 0;
            for (int i = 0; i < count; i++)
            {
                if (AddToInventory(type, 1)) stored++;
                else break;
            }
            int leftover = count - stored;
            totalStored += stored;
            totalSold += leftover;

            // With no ResourceManager the leftover units are neither stored nor paid for. They are
            // still dropped by the Clear below.
            if (leftover > 0 && ResourceManager.Instance != null)
            {
                int cores = leftover * sellPrice;
                ResourceManager.Instance.AddCores(cores);
                if (RunLedger.Instance != null)
                    RunLedger.Instance.LogTokenDrop(wave, cores, "extract_overflow_sell");
            }
        }
        pendingOverflow.Clear();
        OnPendingOverflowChanged?.Invoke();
    }

    // Hub (aggregate) bucket holds the full inventory cap; bag slots
    // hold the equipped stacks for the active run. Counts are per-location, so a
    // bag stack and the matching hub count are independent variables.
    public int GetCountAt(ShopItemType type, string location)
    {
        if (type == ShopItemType.Empty || string.IsNullOrEmpty(location)) return 0;
        return PlayerPrefs.GetInt(CountKey(type, location), 0);
    }

    /// <summary>
    /// A count of zero or less deletes the key instead of writing 0, so empty buckets leave no key
    /// behind. Callers must call PlayerPrefs.Save themselves.
    /// </summary>
    private void SetCountAt(ShopItemType type, string location, int count)
    {
        if (type == ShopItemType.Empty || string.IsNullOrEmpty(location)) return;
        string key = CountKey(type, location);
        if (count <= 0) PlayerPrefs.DeleteKey(key);
        else PlayerPrefs.SetInt(key, count);
    }

    public static bool IsBagLocation(string location)
        => !string.IsNullOrEmpty(location) && location.StartsWith("bag_");

    /// <summary>
    /// Returns -1 for non-bag locations and for suffixes that don't parse. It does not check the
    /// index against MaxBagSlotsEver.
    /// </summary>
    public static int BagSlotOf(string location)
    {
        if (!IsBagLocation(location)) return -1;
        if (!int.TryParse(location.Substring(4), out int slot)) return -1;
        return slot;
    }

    /// <summary>
    /// The type part is the enum name, not the server key. Renaming an enum member therefore
    /// orphans the counts already saved.
    /// </summary>
    private static string CountKey(ShopItemType type, string location)
        => "inv_" + location + "_" + type;

    private static IEnumerable<string> AllLocations()
    {
        yield return LocHub;
        for (int i = 0; i < MaxBagSlotsEver; i++)
            yield return LocBag(i);
    }

    // ---- Inventory (Hub Storage) ----

    public int GetInventoryCount(ShopItemType type) => GetCountAt(type, LocHub);

    /// <summary>
    /// Returns true even when only part of the amount fits. For example, cap 99, current 98, add 5
    /// gives 99 and true. It returns false only when the hub is already at cap.
    /// </summary>
    public bool AddToInventory(ShopItemType type, int amount = 1)
    {
        if (type == ShopItemType.Empty || amount <= 0) return false;
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        int cap = balance != null ? balance.inventoryMaxPerType : 99;
        int current = GetCountAt(type, LocHub);
        if (current >= cap) return false; // Already full
        int newCount = Mathf.Min(current + amount, cap);
        SetCountAt(type, LocHub, newCount);
        PlayerPrefs.Save();
        return true;
    }

    /// <summary>
    /// Removal is all-or-nothing: if the hub holds fewer than the amount, nothing changes. Bag
    /// slots are never touched.
    /// </summary>
    public bool RemoveFromInventory(ShopItemType type, int amount = 1)
    {
        if (type == ShopItemType.Empty || amount <= 0) return false;
        int current = GetCountAt(type, LocHub);
        if (current < amount) return false;
        SetCountAt(type, LocHub, current - amount);
        PlayerPrefs.Save();
        return true;
    }

    // Total owned = sum across every bucket (hub + all 4 bag slots).
    public int GetTotalOwned(ShopItemType type)
    {
        if (type == ShopItemType.Empty) return 0;
        int total = 0;
        foreach (string loc in AllLocations())
            total += GetCountAt(type, loc);
        return total;
    }

    // Replace persisted state wholesale from a fresh server snapshot.
    // Iterating every ShopItemType and every location zeroes out the slate first
    // so server is the sole source of truth at sync time.
    public void SyncFromServerRows(SupabaseClient.InventoryEntry[] entries)
    {
        // Every known type and location is zeroed first. Items missing from the snapshot therefore
        // end at 0 instead of keeping stale local counts.
        foreach (ShopItemType t in System.Enum.GetValues(typeof(ShopItemType)))
        {
            if (t == ShopItemType.Empty) continue;
            foreach (string loc in AllLocations())
                SetCountAt(t, loc, 0);
        }
        int applied = 0;
        if (entries != null)
        {
            foreach (var row in entries)
            {
                if (row == null || string.IsNullOrEmpty(row.item)) continue;
                ShopItemType t = InventoryKeys.FromServerKey(row.item);
                if (t == ShopItemType.Empty) continue;
                // Only "hub" and parseable bag_N locations are accepted. Negative server counts
                // are clamped to 0, which deletes the key.
                if (string.IsNullOrEmpty(row.location)) continue;
                bool isHub = row.location == LocHub;
                bool isBag = BagSlotOf(row.location) >= 0;
                if (!isHub && !isBag) continue;
                SetCountAt(t, row.location, System.Math.Max(0, row.count));
                applied++;
            }
        }
        PlayerPrefs.Save();
    }

    // Returns total owned counts (hub + bag slots) per item type as a snapshot.
    // Per-location rows are available via GetOwnedRows.
    public Dictionary<ShopItemType, int> GetOwnedSnapshot()
    {
        Dictionary<ShopItemType, int> snapshot = new Dictionary<ShopItemType, int>();
        foreach (ShopItemType t in System.Enum.GetValues(typeof(ShopItemType)))
        {
            if (t == ShopItemType.Empty) continue;
            int total = GetTotalOwned(t);
            if (total > 0) snapshot[t] = total;
        }
        return snapshot;
    }

    // Flat per-location rollup for the Extract Terminal scroll. Each row
    // carries (itemType, locationKey, count) so the UI can render hub rows and every
    // bag rows side-by-side under one shared scrollbar.
    public List<(ShopItemType type, string location, int count)> GetOwnedRows()
    {
        var rows = new List<(ShopItemType, string, int)>();
        foreach (ShopItemType t in System.Enum.GetValues(typeof(ShopItemType)))
        {
            if (t == ShopItemType.Empty) continue;
            foreach (string loc in AllLocations())
            {
                int count = GetCountAt(t, loc);
                if (count > 0) rows.Add((t, loc, count));
            }
        }
        return rows;
    }

    // ---- Quest Samples (permanent materials, never expire) ----

    public int GetQuestSampleCount(QuestSampleType type)
    {
        if (type == QuestSampleType.None) return 0;
        return PlayerPrefs.GetInt("quest_" + type.ToString(), 0);
    }

    public int AddQuestSample(QuestSampleType type, int amount = 1)
    {
        if (type == QuestSampleType.None || amount <= 0) return GetQuestSampleCount(type);
        string key = "quest_" + type.ToString();
        int current = PlayerPrefs.GetInt(key, 0);
        // Saturates at int.MaxValue instead of wrapping to a negative count.
        int next = (amount > int.MaxValue - current) ? int.MaxValue : current + amount;
        PlayerPrefs.SetInt(key, next);
        PlayerPrefs.Save();
        return next;
    }

    public bool RemoveQuestSample(QuestSampleType type, int amount = 1)
    {
        if (type == QuestSampleType.None || amount <= 0) return false;
        string key = "quest_" + type.ToString();
        int current = PlayerPrefs.GetInt(key, 0);
        if (current < amount) return false;
        PlayerPrefs.SetInt(key, current - amount);
        PlayerPrefs.Save();
        return true;
    }

    public Dictionary<QuestSampleType, int> GetQuestSampleSnapshot()
    {
        Dictionary<QuestSampleType, int> snapshot = new Dictionary<QuestSampleType, int>();
        foreach (QuestSampleType t in System.Enum.GetValues(typeof(QuestSampleType)))
        {
            if (t == QuestSampleType.None) continue;
            int amt = GetQuestSampleCount(t);
            if (amt > 0) snapshot[t] = amt;
        }
        return snapshot;
    }

    // Used by reconcile to inject server-side counts into the local cache. Bypasses
    // the += semantics of AddQuestSample so the local mirror matches server truth.
    public void SetQuestSampleAbsolute(QuestSampleType type, int count)
    {
        if (type == QuestSampleType.None) return;
        if (count < 0) count = 0;
        PlayerPrefs.SetInt("quest_" + type.ToString(), count);
        PlayerPrefs.Save();
    }

    // ---- Pet Slot ----

    public ShopItemType GetPetSlot()
    {
        // An unreadable saved value falls back to Empty, so a corrupt key reads as "no pet".
        string saved = PlayerPrefs.GetString(PET_KEY, ShopItemType.Empty.ToString());
        return System.Enum.TryParse<ShopItemType>(saved, out ShopItemType type) ? type : ShopItemType.Empty;
    }

    public bool IsPetEquipped() => GetPetSlot() != ShopItemType.Empty;

    // ---- Bag Slot ----

    public ShopItemType GetBagSlot()
    {
        // The default is StarterBag, so a fresh install always has a bag equipped. An unparseable
        // value falls back to the same default.
        string saved = PlayerPrefs.GetString(BAG_KEY, ShopItemType.StarterBag.ToString());
        return System.Enum.TryParse<ShopItemType>(saved, out ShopItemType type) ? type : ShopItemType.StarterBag;
    }

    public bool IsBag(ShopItemType type)
        => type == ShopItemType.StarterBag || type == ShopItemType.BagTier2
        || type == ShopItemType.BagTier3 || type == ShopItemType.BagTier4;

    public int GetBagInternalSlots(ShopItemType type)
    {
        switch (type)
        {
            case ShopItemType.StarterBag: return 1;
            case ShopItemType.BagTier2: return 2;
            case ShopItemType.BagTier3: return 3;
            case ShopItemType.BagTier4: return 4;
            default: return 0;
        }
    }

    // Map credited level → highest unlocked bag tier (20/40/60 gates).
    // Single source of truth for ReconcileBagsToProgression.
    public ShopItemType GetBagTierForLevel(int creditedLevel)
    {
        if (creditedLevel >= 60) return ShopItemType.BagTier4;
        if (creditedLevel >= 40) return ShopItemType.BagTier3;
        if (creditedLevel >= 20) return ShopItemType.BagTier2;
        return ShopItemType.StarterBag;
    }

    public int GetBagTier(ShopItemType type)
    {
        switch (type)
        {
            case ShopItemType.StarterBag: return 1;
            case ShopItemType.BagTier2: return 2;
            case ShopItemType.BagTier3: return 3;
            case ShopItemType.BagTier4: return 4;
            default: return 0;
        }
    }

    /// <summary>
    /// The old bag is emptied and returned only when it is a different tier. Re-equipping the
    /// current bag just consumes one more hub copy.
    /// </summary>
    public bool EquipBag(ShopItemType type)
    {
        if (!IsBag(type)) return false;
        if (GetInventoryCount(type) < 1) return false;
        ShopItemType current = GetBagSlot();
        // On bag swap, drain ALL 4 slots back to hub before swapping.
        // The player decides how to refill via the 4 picker slots in the hub bag panel.
        if (current != ShopItemType.Empty && current != type)
        {
            // Slots are emptied before the new bag's slot count takes effect, so stacks in slots
            // the new bag lacks are not stranded.
            for (int i = 0; i < MaxBagSlotsEver; i++) UnequipFromBag(i);
            AddToInventory(current, 1);
        }
        if (!RemoveFromInventory(type, 1)) return false;
        PlayerPrefs.SetString(BAG_KEY, type.ToString());
        PlayerPrefs.Save();
        return true;
    }

    // Safety-net reconcile: grants every bag tier unlocked by the credited level,
    // then equips the highest owned tier above the equipped one. Idempotent: callers
    // may fire it multiple times per session.
    public void ReconcileBagsToProgression()
    {
        int credited = MetaProgression.Instance != null ? MetaProgression.Instance.creditedLevel : 0;
        ShopItemType expected = GetBagTierForLevel(credited);

        ShopItemType[] tiers = { ShopItemType.StarterBag, ShopItemType.BagTier2, ShopItemType.BagTier3, ShopItemType.BagTier4 };

        // Pass 1: grant any tier whose gate has been crossed but isn't owned yet.
        // Only fires for tiers ≤ expected.
        // Equipped bag counts as owned; the grant only fires when both inventory and equip are zero.
        ShopItemType currentBag = GetBagSlot();
        foreach (var tier in tiers)
        {
            // Tiers are in ascending order, so the loop can stop at the first one above the
            // expected level.
            if (GetBagTier(tier) > GetBagTier(expected)) break;
            int owned = GetInventoryCount(tier);
            bool isEquipped = currentBag == tier;
            if (owned == 0 && !isEquipped)
                AddToInventory(tier, 1);
        }

        // Pass 2: equip the highest tier owned above the currently equipped one.
        int equippedTier = GetBagTier(currentBag);
        for (int i = tiers.Length - 1; i >= 0; i--)
        {
            ShopItemType t = tiers[i];
            // Walks from Tier4 down and stops at the equipped tier, so this never downgrades.
            // EquipBag is called at most once per reconcile.
            if (GetBagTier(t) <= equippedTier) break;
            if (GetInventoryCount(t) > 0)
            {
                EquipBag(t);
                return;
            }
        }
    }

    // ---- Pet Slot ----

    public bool EquipPet(ShopItemType type)
    {
        if (type == ShopItemType.Empty) return false;
        if (GetInventoryCount(type) < 1) return false;
        // If already equipped, move old pet back to inventory
        if (IsPetEquipped()) UnequipPet();
        if (!RemoveFromInventory(type, 1)) return false;
        PlayerPrefs.SetString(PET_KEY, type.ToString());
        PlayerPrefs.Save();
        return true;
    }

    public bool UnequipPet()
    {
        ShopItemType current = GetPetSlot();
        if (current == ShopItemType.Empty) return false;
        AddToInventory(current, 1);
        PlayerPrefs.SetString(PET_KEY, ShopItemType.Empty.ToString());
        PlayerPrefs.Save();
        return true;
    }

    // Server-reconcile only: write the pet slot directly from Supabase, bypassing inventory
    // mirrors. Re-routing pets through EquipPet/UnequipPet would double-run the local
    // inventory mirrors against already-synced values during reconcile.
    public void SetPetSlotFromServer(ShopItemType type)
    {
        PlayerPrefs.SetString(PET_KEY, type == ShopItemType.Empty ? ShopItemType.Empty.ToString() : type.ToString());
        PlayerPrefs.Save();
    }

    // ---- Bag Consumables ----

    public ShopItemType GetBagSlotType(int slotIndex)
    {
        // Indices at or above the current bag's slot count read as Empty, even if stale counts
        // remain under those keys.
        if (slotIndex < 0 || slotIndex >= GetMaxBagSlots()) return ShopItemType.Empty;
        string loc = LocBag(slotIndex);
        // A slot reports the first type in enum order that has a count above zero. It is assumed
        // to hold only one type.
        foreach (ShopItemType t in System.Enum.GetValues(typeof(ShopItemType)))
        {
            if (t == ShopItemType.Empty) continue;
            if (GetCountAt(t, loc) > 0) return t;
        }
        return ShopItemType.Empty;
    }

    public int GetBagSlotCount(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= GetMaxBagSlots()) return 0;
        ShopItemType t = GetBagSlotType(slotIndex);
        if (t == ShopItemType.Empty) return 0;
        return GetCountAt(t, LocBag(slotIndex));
    }

    public int GetMaxBagSlots()
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // Test mode forces every reachable slot open. The same constant also caps stacks at 4 in
        // GetMaxStackPerSlot.
        if (balance != null && balance.bagSlotTestMode) return MaxBagSlotsEver;

        // Slot count follows the equipped bag's internal slots.
        ShopItemType equipped = GetBagSlot();
        int internalSlots = GetBagInternalSlots(equipped);
        if (internalSlots > 0) return internalSlots;

        return 1;
    }

    public int GetMaxStackPerSlot()
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        if (balance != null && balance.bagSlotTestMode) return MaxBagSlotsEver;
        if (MetaProgression.Instance != null) return MetaProgression.Instance.GetConsumableMaxStack();
        // Fallback when MetaProgression is unavailable (test scenes, early boot).
        return 1;
    }

    public void FillBagsForTesting()
    {
        int maxSlots = GetMaxBagSlots();
        int maxPerSlot = GetMaxStackPerSlot();
        // Test fill uses HealthPotion as the canonical "any consumable" item.
        for (int i = 0; i < maxSlots; i++)
        {
            ClearBagSlot(i);
            SetCountAt(ShopItemType.HealthPotion, LocBag(i), maxPerSlot);
        }
        PlayerPrefs.Save();
    }

    public bool EquipToBag(int slotIndex, ShopItemType type, int count)
    {
        if (type == ShopItemType.Empty || count <= 0) return false;
        if (slotIndex < 0 || slotIndex >= GetMaxBagSlots()) return false;

        int maxPerSlot = GetMaxStackPerSlot();
        ShopItemType existing = GetBagSlotType(slotIndex);
        if (existing != ShopItemType.Empty && existing != type) return false;
        int currentInSlot = (existing == type) ? GetBagSlotCount(slotIndex) : 0;
        // Fills only up to the stack cap. For example, cap 5 with 3 already in the slot moves at
        // most 2, even when a larger count is asked.
        int toAdd = Mathf.Min(count, maxPerSlot - currentInSlot);
        if (toAdd <= 0) return false;
        if (GetInventoryCount(type) < toAdd) return false;

        // Hub-to-bag transfer; per-slot count capped by maxPerSlot above.
        MoveLocal(type, LocHub, LocBag(slotIndex), toAdd);
        SFXManager.Instance?.Play(SFXType.Equip, 0.5f);
        return true;
    }

    // 4-slot picker — returns the entire stack from a filled bag slot back to the hub inventory.
    // No-op on empty slots so the UI can call unconditionally.
    public bool UnequipFromBag(int slotIndex)
    {
        // Checks against MaxBagSlotsEver rather than the current tier. However, GetBagSlotType
        // still reports Empty beyond the current tier, so those slots return false.
        if (slotIndex < 0 || slotIndex >= MaxBagSlotsEver) return false;
        ShopItemType t = GetBagSlotType(slotIndex);
        int count = GetBagSlotCount(slotIndex);
        if (t == ShopItemType.Empty || count <= 0) return false;
        MoveLocal(t, LocBag(slotIndex), LocHub, count);
        SFXManager.Instance?.Play(SFXType.Equip, 0.45f);
        return true;
    }

    // Shared mutator: decrements the source location, increments the destination, then enqueues
    // a server move when authenticated.
    private void MoveLocal(ShopItemType type, string from, string to, int count)
    {
        if (count <= 0) return;
        // The source is clamped at zero, while the destination always gains the full count. The
        // server move is sent without waiting for the result.
        SetCountAt(type, from, Mathf.Max(0, GetCountAt(type, from) - count));
        SetCountAt(type, to, GetCountAt(type, to) + count);
        PlayerPrefs.Save();

        string serverKey = InventoryKeys.ToServerKey(type);
        if (string.IsNullOrEmpty(serverKey)) return;
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated) return;
        _ = SupabaseClient.MoveItemAsync(serverKey, from, to, count);
    }

    public bool UseBagItem(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= GetMaxBagSlots()) return false;
        ShopItemType type = GetBagSlotType(slotIndex);
        int count = GetBagSlotCount(slotIndex);
        if (type == ShopItemType.Empty || count <= 0) return false;
        // The item is only used up when its effect actually applied, for example when the tree
        // accepts healing.
        if (!ApplyItemEffect(type)) return false;

        SFXManager.Instance?.Play(SFXType.UseItem, 0.6f);
        // Tutorial "used a potion" milestone.
        if (type == ShopItemType.HealthPotion)
            TutorialRunController.Instance?.NotifyPotionUsed();

        // Uses the count read before the effect ran. At zero, SetCountAt deletes the key and the
        // slot becomes Empty.
        SetCountAt(type, LocBag(slotIndex), count - 1);
        PlayerPrefs.Save();
        return true;
    }

    private bool ApplyItemEffect(ShopItemType type)
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        switch (type)
        {
            case ShopItemType.HealthPotion:
                PlayerHealth player = GetPlayerHealth();
                if (player == null) return false;
                float healAmount = balance != null ? balance.potionHealAmount : 50f;
                player.Heal(healAmount, true);
                return true;

            case ShopItemType.PureWater:
                if (TreeHealth.Instance == null) return false;
                if (!TreeHealth.Instance.CanAcceptHealing()) return false;
                TreeHealth.Instance.Heal(200f);
                return true;

            default: return false;
        }
    }

    private PlayerHealth GetPlayerHealth()
    {
        // PlayerHealth.Local is looked up again whenever the cached reference is null, including
        // after a destroyed player compares equal to null.
        if (cachedPlayerHealth == null)
            cachedPlayerHealth = PlayerHealth.Local;
        return cachedPlayerHealth;
    }

    public PickupResult TryPickupItem(ShopItemType type)
    {
        if (type == ShopItemType.Empty) return PickupResult.Failed;
        int maxPerSlot = GetMaxStackPerSlot();
        int maxSlots = GetMaxBagSlots();
        // Stack into an existing same-type bag slot first.
        // Iterate descending so the highest-index slot is preferred.
        for (int i = maxSlots - 1; i >= 0; i--)
        {
            if (GetBagSlotType(i) != type) continue;
            if (GetBagSlotCount(i) >= maxPerSlot) continue;
            string loc = LocBag(i);
            SetCountAt(type, loc, GetCountAt(type, loc) + 1);
            PlayerPrefs.Save();
            return PickupResult.AddedToBag;
        }
        // Place in a brand-new slot, descending again so empty high slots fill before
        // empty low slots.
        for (int i = maxSlots - 1; i >= 0; i--)
        {
            if (GetBagSlotType(i) != ShopItemType.Empty) continue;
            SetCountAt(type, LocBag(i), 1);
            PlayerPrefs.Save();
            return PickupResult.AddedToBag;
        }
        // Bag full and no empty slot: instead of selling immediately, drops
        // accumulate into pendingOverflow and are resolved at the next Extract.
        AddPendingOverflow(type, 1);
        return PickupResult.AutoSold;
    }

    public void ClearAllBagSlots()
    {
        for (int i = 0; i < MaxBagSlotsEver; i++)
            ClearBagSlot(i);
    }

    private void ClearBagSlot(int slotIndex)
    {
        string loc = LocBag(slotIndex);
        foreach (ShopItemType t in System.Enum.GetValues(typeof(ShopItemType)))
        {
            if (t == ShopItemType.Empty) continue;
            SetCountAt(t, loc, 0);
        }
        PlayerPrefs.Save();
    }

    // ---- Legacy compatibility ----

    public void AddItem(ShopItemType type) => AddToInventory(type, 1);
    public int GetCount(ShopItemType type) => GetTotalOwned(type);
    public bool UseItem(ShopItemType type)
    {
        if (type == ShopItemType.Empty) return false;
        // Block direct removal of StatGem so the Extract Terminal gem UX
        // is the only path.
        if (type == ShopItemType.StatGem) return false;
        return RemoveFromInventory(type, 1);
    }

    public void Save() => PlayerPrefs.Save();

    public void Load()
    {
        // Per-location keys (inv_<loc>_<type>, quest_<type>, bag_slot_type)
        // are always live; this just touches the current bag slots.
        for (int i = 0; i < GetMaxBagSlots(); i++)
        {
            ShopItemType t = GetBagSlotType(i);
            int c = GetBagSlotCount(i);
        }
    }
}
