using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Records one run for the server: its id and seed, the kills, drops, damage and tree health seen,
/// and the inventory before and after. SnapshotForExtract freezes the record when the run ends and
/// BuildSubmitJson turns it into the submit-extract body.
///
/// Bodies the server has not settled are parked in a file under persistentDataPath, so they survive a
/// crash or a restart until a later retry; each is removed by its run id once the server answers.
/// </summary>
public class RunLedger : MonoBehaviour
{
    public static RunLedger Instance { get; private set; }

    private const string PendingFileName = "pending_submissions.json";

    /// <summary>
    /// Empty until the first run starts; each run gets a new id.
    /// </summary>
    public string CurrentRunId { get; private set; } = "";

    /// <summary>
    /// The account's reset generation from the last server sync. Mutating server calls carry it,
    /// so a call made before an account reset is refused.
    /// </summary>
    public long ResetGeneration { get; private set; }

    [Serializable]
    private class KillEntry
    {
        public string name;
        public string type;
        public int wave;
        public string source;
    }

    [Serializable]
    private class TokenDropEntry
    {
        public int wave;
        public int amount;
        public string reason;
    }

    [Serializable]
    private class XpDropEntry
    {
        public int wave;
        public int amount;
        public string source;
        public int merge_count;
        public bool stationary;
        public float value_mult;
        public int raw_value;
    }

    [Serializable]
    private class ItemTotal
    {
        public string item;
        public int count;
    }

    // Same shape as the server's inventory rows.
    [Serializable]
    private class ItemRow
    {
        public string item;
        public string location;
        public int count;
    }

    // The submit-extract body. Field names are the wire names.
    [Serializable]
    private class SubmitBody
    {
        public string run_id;
        public string wallet_address;
        public string client_seed_reveal;
        public long reset_generation;
        public bool extracted;
        public bool alive;
        public int wave_reached;
        public int total_kills;
        public int cores_claimed;
        public int carried_cores;
        public int run_level;
        public float client_run_seconds;
        public string utc_start_time;
        public string utc_end_time;
        public string utc_submit_time;
        public float damage_dealt;
        public float damage_taken;
        public int cards_upgraded;
        public float tree_hp_min;
        public List<KillEntry> kills;
        public List<TokenDropEntry> token_drops;
        public List<XpDropEntry> xp_drops;
        public List<ItemTotal> inventory_before;
        public List<ItemRow> inventory_after;
        public List<ItemTotal> samples;
    }

    [Serializable]
    private class PendingList
    {
        public List<string> submissions = new List<string>();
    }

    private string runSeedHex = "";
    private DateTime runStartUtc;
    private readonly List<KillEntry> killLog = new List<KillEntry>();
    private readonly List<TokenDropEntry> tokenDropLog = new List<TokenDropEntry>();
    private readonly List<XpDropEntry> xpDropLog = new List<XpDropEntry>();
    private float damageDealt;
    private float damageTaken;
    private int cardsUpgraded;
    // -1 until the tree's health is first seen this run.
    private float treeHpMin = -1f;
    private Dictionary<ShopItemType, int> preRunInventory = new Dictionary<ShopItemType, int>();
    private List<ItemRow> postRunRows = new List<ItemRow>();
    // Set by SnapshotForExtract; null while a run is in progress or before any run.
    private SubmitBody snapshot;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            runStartUtc = DateTime.UtcNow;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // ---- Run lifecycle ----

    /// <summary>
    /// Opens a new record with a fresh run id. The previous run's snapshot is dropped, so it must
    /// have been submitted or parked before this.
    /// </summary>
    public void ResetForNewRun()
    {
        CurrentRunId = Guid.NewGuid().ToString("N");
        runSeedHex = "";
        runStartUtc = DateTime.UtcNow;
        killLog.Clear();
        tokenDropLog.Clear();
        xpDropLog.Clear();
        damageDealt = 0f;
        damageTaken = 0f;
        cardsUpgraded = 0;
        treeHpMin = -1f;
        preRunInventory = new Dictionary<ShopItemType, int>();
        postRunRows = new List<ItemRow>();
        snapshot = null;
    }

    /// <summary>
    /// The seed run-start issued for this run; submitted as client_seed_reveal so the server can
    /// match the run to the one it started.
    /// </summary>
    public void SetRunSeedHex(string seedHex)
    {
        runSeedHex = seedHex ?? "";
    }

    public void SetResetGeneration(long generation)
    {
        ResetGeneration = generation;
    }

    public void CapturePreRunInventory(Dictionary<ShopItemType, int> totals)
    {
        preRunInventory = totals != null
            ? new Dictionary<ShopItemType, int>(totals) : new Dictionary<ShopItemType, int>();
    }

    public Dictionary<ShopItemType, int> GetPreRunInventory()
    {
        return new Dictionary<ShopItemType, int>(preRunInventory);
    }

    public void SetPostRunRows(List<(ShopItemType type, string location, int count)> rows)
    {
        postRunRows = new List<ItemRow>();
        // The equipped pet left the hub rows when it went into the pet slot, but it is still owned.
        ShopItemType pet = InventoryManager.Instance != null ? InventoryManager.Instance.GetPetSlot() : ShopItemType.Empty;
        if (pet != ShopItemType.Empty)
            postRunRows.Add(new ItemRow { item = InventoryKeys.ToServerKey(pet), location = "pet", count = 1 });
        if (rows == null) return;
        foreach (var row in rows)
        {
            postRunRows.Add(new ItemRow { item = InventoryKeys.ToServerKey(row.type), location = row.location, count = row.count });
        }
    }

    /// <summary>
    /// Freezes the run's record at its end, deaths included. Drops logged after this belong to no
    /// submission.
    /// </summary>
    public void SnapshotForExtract(int wave, int kills, int cores, bool wasExtraction, int level, bool alive, int carriedCores)
    {
        DateTime endUtc = DateTime.UtcNow;
        List<ItemTotal> before = new List<ItemTotal>();
        foreach (var kvp in preRunInventory)
        {
            before.Add(new ItemTotal { item = InventoryKeys.ToServerKey(kvp.Key), count = kvp.Value });
        }

        snapshot = new SubmitBody
        {
            run_id = CurrentRunId,
            client_seed_reveal = runSeedHex,
            reset_generation = ResetGeneration,
            extracted = wasExtraction,
            alive = alive,
            wave_reached = wave,
            total_kills = kills,
            cores_claimed = cores,
            carried_cores = carriedCores,
            run_level = level,
            client_run_seconds = (float)(endUtc - runStartUtc).TotalSeconds,
            utc_start_time = IsoUtc(runStartUtc),
            utc_end_time = IsoUtc(endUtc),
            damage_dealt = damageDealt,
            damage_taken = damageTaken,
            cards_upgraded = cardsUpgraded,
            tree_hp_min = treeHpMin,
            kills = new List<KillEntry>(killLog),
            token_drops = new List<TokenDropEntry>(tokenDropLog),
            xp_drops = new List<XpDropEntry>(xpDropLog),
            inventory_before = before,
            samples = RunSamples(),
        };
    }

    // The quest samples picked up this run, which QuestSystem holds until the server counts them.
    private static List<ItemTotal> RunSamples()
    {
        List<ItemTotal> rows = new List<ItemTotal>();
        if (QuestSystem.Instance == null) return rows;
        foreach (QuestSampleType type in Enum.GetValues(typeof(QuestSampleType)))
        {
            int count = QuestSystem.Instance.GetPendingRunSampleCount(type);
            if (count > 0) rows.Add(new ItemTotal { item = InventoryKeys.ToServerKey(type), count = count });
        }
        return rows;
    }

    /// <summary>
    /// The submit-extract body for the last snapshot, or "" when no run has ended since the last
    /// ResetForNewRun.
    /// </summary>
    public string BuildSubmitJson(string walletAddress)
    {
        if (snapshot == null) return "";
        snapshot.wallet_address = walletAddress ?? "";
        snapshot.utc_submit_time = IsoUtc(DateTime.UtcNow);
        snapshot.inventory_after = new List<ItemRow>(postRunRows);
        return JsonUtility.ToJson(snapshot);
    }

    // ---- Logging during the run ----

    public void LogKill(string enemyName, EnemyType type, int wave, string source)
    {
        killLog.Add(new KillEntry { name = enemyName, type = type.ToString(), wave = wave, source = source });
    }

    public void LogTokenDrop(int wave, int amount, string reason)
    {
        tokenDropLog.Add(new TokenDropEntry { wave = wave, amount = amount, reason = reason });
    }

    public void LogXpDrop(int wave, int amount, string source, int mergeCount, bool stationary, float valueMult, int rawValueAtSpawn)
    {
        xpDropLog.Add(new XpDropEntry
        {
            wave = wave,
            amount = amount,
            source = source,
            merge_count = mergeCount,
            stationary = stationary,
            value_mult = valueMult,
            raw_value = rawValueAtSpawn,
        });
    }

    public void LogTreeHpObserved(float hp)
    {
        if (treeHpMin < 0f || hp < treeHpMin) treeHpMin = hp;
    }

    public void LogCardUpgraded()
    {
        cardsUpgraded++;
    }

    public void NoteDamageDealt(float amount)
    {
        damageDealt += amount;
    }

    public void NoteDamageTaken(float amount)
    {
        damageTaken += amount;
    }

    // ---- Parked submissions ----

    private static string PendingPath => Path.Combine(Application.persistentDataPath, PendingFileName);

    public static bool HasPending => ReadPending().Count > 0;

    /// <summary>
    /// The oldest parked body, or null when none is parked.
    /// </summary>
    public static string LoadPending()
    {
        List<string> pending = ReadPending();
        return pending.Count > 0 ? pending[0] : null;
    }

    /// <summary>
    /// Parks a body on disk before it is sent. A body for a run that is already parked replaces
    /// the older copy.
    /// </summary>
    public void SavePending(string submitJson)
    {
        List<string> pending = ReadPending();
        string runId = RunIdOf(submitJson);
        pending.RemoveAll(entry => RunIdOf(entry) == runId);
        pending.Add(submitJson);
        WritePending(pending);
    }

    public static void RemovePendingByRunId(string runId)
    {
        List<string> pending = ReadPending();
        if (pending.RemoveAll(entry => RunIdOf(entry) == runId) > 0)
            WritePending(pending);
    }

    public static void ClearPending()
    {
        WritePending(new List<string>());
    }

    private static List<string> ReadPending()
    {
        string path = PendingPath;
        if (!File.Exists(path)) return new List<string>();
        PendingList list = JsonUtility.FromJson<PendingList>(File.ReadAllText(path));
        return list != null && list.submissions != null ? list.submissions : new List<string>();
    }

    private static void WritePending(List<string> submissions)
    {
        string path = PendingPath;
        if (submissions.Count == 0)
        {
            File.Delete(path);
            return;
        }
        File.WriteAllText(path, JsonUtility.ToJson(new PendingList { submissions = submissions }));
    }

    public static string RunIdOf(string submitJson)
    {
        SubmitBody parsed = Parse(submitJson);
        return parsed != null && parsed.run_id != null ? parsed.run_id : "";
    }

    /// <summary>
    /// The wave a submit-extract body reports, 0 for an empty body.
    /// </summary>
    public static int WaveOf(string submitJson)
    {
        SubmitBody parsed = Parse(submitJson);
        return parsed != null ? parsed.wave_reached : 0;
    }

    private static SubmitBody Parse(string submitJson) =>
        string.IsNullOrEmpty(submitJson) ? null : JsonUtility.FromJson<SubmitBody>(submitJson);

    private static string IsoUtc(DateTime utc)
    {
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }
}
