using System;
using UnityEngine;

namespace Game.Shell.Backend
{
    // The breadcrumbs a crash report carries: where the player was and what the game was doing.
    // Every field starts blank, and whatever nobody reported simply goes out blank. The fields
    // are serialized as they stand into the report.
    [Serializable]
    public class CrashContext
    {
        [SerializeField] private string scene = "";
        [SerializeField] private string gameState = "";
        [SerializeField] private float fps;
        [SerializeField] private int qualityTier;
        [SerializeField] private string runId = "";
        [SerializeField] private int wave;
        [SerializeField] private int secondsAlive;
        [SerializeField] private int activeEnemies;
        [SerializeField] private string lastServerCall = "";
        [SerializeField] private string lastServerStatus = "";
        [SerializeField] private string wallet = "";

        public string Scene => scene;
        public string GameState => gameState;

        public void NowIn(string scene, string gameState)
        {
            this.scene = scene;
            this.gameState = gameState;
        }

        public void RunningAt(float fps)
        {
            this.fps = fps;
        }

        public void DrawingAtTier(int qualityTier)
        {
            this.qualityTier = qualityTier;
        }

        /// <summary>Opens a run's scope; its progress starts from nothing.</summary>
        public void RunStarted(string runId)
        {
            this.runId = runId;
            wave = 0;
            secondsAlive = 0;
            activeEnemies = 0;
        }

        public void RunIsAt(int wave, int secondsAlive, int activeEnemies)
        {
            this.wave = wave;
            this.secondsAlive = secondsAlive;
            this.activeEnemies = activeEnemies;
        }

        /// <summary>Closes the run's scope, so a later report is not pinned on a finished run.</summary>
        public void RunEnded()
        {
            runId = "";
            wave = 0;
            secondsAlive = 0;
            activeEnemies = 0;
        }

        /// <summary>The last server call and how it ended (an HTTP status or an exception name), never its body.</summary>
        public void ServerAnswered(string function, string status)
        {
            lastServerCall = function;
            lastServerStatus = status;
        }

        /// <summary>The signed-in wallet address; empty when signed out.</summary>
        public void SignedInAs(string wallet)
        {
            this.wallet = wallet;
        }
    }
}
