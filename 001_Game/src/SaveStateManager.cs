using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The save made after each run: the finished run's summary in EdgeSaveState and the total time
/// survived over all saved runs in EdgeSaveTimer. It runs last in GameManager's run end and writes
/// PlayerPrefs to disk, so everything the run end changed is saved with it.
/// </summary>
public class SaveStateManager : MonoBehaviour
{
    public static SaveStateManager Instance { get; private set; }

    private const string StateKey = "EdgeSaveState";
    private const string TimerKey = "EdgeSaveTimer";

    [Serializable]
    private class SaveStateData
    {
        public string saved_at_utc;
        public bool extracted;
        public int wave_reached;
        public int enemies_killed;
        public float time_alive;
        public int cores_kept;
        public int credited_level;
        public int checkpoint_wave;
    }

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

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void SaveState()
    {
        GameManager gm = GameManager.Instance;
        MetaProgression meta = MetaProgression.Instance;
        RunEndResult result = gm != null ? gm.GetLastRunResult() : default(RunEndResult);

        SaveStateData data = new SaveStateData
        {
            saved_at_utc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            extracted = result.wasExtraction,
            wave_reached = gm != null ? gm.GetWaveReached() : 0,
            enemies_killed = gm != null ? gm.GetEnemiesKilled() : 0,
            time_alive = gm != null ? gm.GetTimeAlive() : 0f,
            cores_kept = result.coresKept,
            credited_level = meta != null ? meta.creditedLevel : 0,
            checkpoint_wave = meta != null ? meta.highestCheckpointWave : 0,
        };

        PlayerPrefs.SetString(StateKey, JsonUtility.ToJson(data));
        PlayerPrefs.SetFloat(TimerKey, PlayerPrefs.GetFloat(TimerKey, 0f) + data.time_alive);
        PlayerPrefs.Save();
    }
}
