using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Keeps the snapshot of the run in progress: written to PlayerPrefs (EdgeRunSnapshot, signed in
/// EdgeRunSnapshotSig) as each wave starts, and sent to the server's run save (save-run) while
/// signed in. The server is the run's home, so its copy replaces the local one at every sync.
///
/// A snapshot an earlier build left behind is parked in a file before the post-update wipe
/// deletes the keys, and uploaded at the next sign-in.
/// </summary>
public class RunSaveManager : MonoBehaviour
{
    public static RunSaveManager Instance { get; private set; }

    private const string SnapshotKey = "EdgeRunSnapshot";
    private const string SnapshotSigKey = "EdgeRunSnapshotSig";
    private const string ParkedFileName = "parked_run_snapshot.json";

    [Serializable]
    private class RunSnapshot
    {
        public string run_id;
        public int wave;
        public int cores;
        public int kills;
        public int run_level;
        public float time_alive;
        public string saved_at_utc;
    }

    private WaveManager waveManager;

    private static string ParkedPath => Path.Combine(Application.persistentDataPath, ParkedFileName);

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        // Cached once, like GameManager does: the scene's WaveManager.
        waveManager = WaveManager.Instance;
        if (waveManager != null) waveManager.OnWaveStart += SaveSnapshot;
    }

    private void OnDestroy()
    {
        if (waveManager != null) waveManager.OnWaveStart -= SaveSnapshot;
        if (Instance == this) Instance = null;
    }

    private void SaveSnapshot(int wave)
    {
        RunSnapshot snapshot = new RunSnapshot
        {
            run_id = RunLedger.Instance != null ? RunLedger.Instance.CurrentRunId : "",
            wave = wave,
            cores = ResourceManager.Instance != null ? ResourceManager.Instance.CurrentCores : 0,
            kills = GameManager.Instance != null ? GameManager.Instance.GetEnemiesKilled() : 0,
            run_level = PlayerStats.Instance != null ? PlayerStats.Instance.runLevel : 1,
            time_alive = GameManager.Instance != null ? GameManager.Instance.GetTimeAlive() : 0f,
            saved_at_utc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        };
        string json = JsonUtility.ToJson(snapshot);
        WriteLocal(json);

        if (WalletManager.Instance != null && WalletManager.Instance.IsAuthenticated)
            UploadSnapshot(json);
    }

    // Best effort: a failed upload leaves the local copy, and the next wave sends a newer one.
    private async void UploadSnapshot(string json)
    {
        try
        {
            await SupabaseClient.SaveRunAsync(json);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The server's run save replaces the local snapshot. An empty one means the server holds no
    /// run yet, and the local snapshot is kept until one is uploaded.
    /// </summary>
    public void RestoreFromServer(string runSaveJson)
    {
        if (string.IsNullOrEmpty(runSaveJson)) return;
        WriteLocal(runSaveJson);
    }

    /// <summary>
    /// Runs before the first scene, with no instance: copies a snapshot that passes its signature
    /// check out of PlayerPrefs into the parked file, where the post-update wipe cannot reach it.
    /// </summary>
    public static void ParkSnapshotForUpload()
    {
        string json = PlayerPrefs.GetString(SnapshotKey, "");
        if (string.IsNullOrEmpty(json)) return;
        if (PlayerPrefs.GetString(SnapshotSigKey, "") != Sign(json)) return;
        File.WriteAllText(ParkedPath, json);
    }

    public static void ClearParkedSnapshot()
    {
        File.Delete(ParkedPath);
    }

    /// <summary>
    /// Uploads the parked snapshot, if any. It stays parked when the upload fails, so the next
    /// sign-in tries again.
    /// </summary>
    public static async Task FlushParkedSnapshotAsync()
    {
        string path = ParkedPath;
        if (!File.Exists(path)) return;
        string json = File.ReadAllText(path);
        bool saved = await SupabaseClient.SaveRunAsync(json);
        if (saved) File.Delete(path);
    }

    private static void WriteLocal(string json)
    {
        PlayerPrefs.SetString(SnapshotKey, json);
        PlayerPrefs.SetString(SnapshotSigKey, Sign(json));
        PlayerPrefs.Save();
    }

    // A SHA-256 of the snapshot, so a cut-off or hand-edited snapshot is not uploaded.
    private static string Sign(string json)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(json));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
