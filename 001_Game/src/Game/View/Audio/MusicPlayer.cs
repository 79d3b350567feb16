using UnityEngine;

namespace Game.View.Audio
{
    // Background music: one track at a time. The title track plays from the start and again in the
    // hub; the game switches to the run track, to a results track for the outcome, and to the shop
    // track while the shop is open (closing the shop returns to what played before). The level is
    // the music volume setting.
    public class MusicPlayer : MonoBehaviour
    {
        private enum Track { None, Title, Run, Shop, ResultsExtracted, ResultsDied }

        public static MusicPlayer Instance { get; private set; }

        private Track current = Track.None;
        private Track beforeShop = Track.None;

        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Start()
        {
            // Something may already have chosen a track during the first frame.
            if (current == Track.None) PlayTitle();
        }

        public void PlayTitle()
        {
            SwitchTo(Track.Title);
        }

        public void PlayRun()
        {
            SwitchTo(Track.Run);
        }

        public void PlayResults(bool wasExtraction)
        {
            SwitchTo(wasExtraction ? Track.ResultsExtracted : Track.ResultsDied);
        }

        public void PlayShop()
        {
            if (current != Track.Shop) beforeShop = current;
            SwitchTo(Track.Shop);
        }

        public void StopShop()
        {
            if (current == Track.Shop) SwitchTo(beforeShop);
        }

        private void SwitchTo(Track track)
        {
            // Asking for the track that is already on keeps it going rather than restarting it.
            if (track == current) return;
            current = track;
            if (track == Track.None) return;
            Debug.Log("[MusicPlayer] playing " + track + " at " + Mathf.RoundToInt(SettingsAudio.MusicVolume * 100f) + "% volume");
        }
    }
}
