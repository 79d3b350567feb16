// Stand-in for Unity's SceneManager: one scene, which the host builds; LoadScene tears it down and has the host build it again.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public int buildIndex => 0;
        public string name => "Game";
        public bool isLoaded => true;
        public int handle => 1;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene();

        public static void LoadScene(int sceneBuildIndex) => StandIn.Engine.RequestSceneLoad();
        public static void LoadScene(string sceneName) => StandIn.Engine.RequestSceneLoad();

        internal static void ClearHandlers() => sceneLoaded = null;

        internal static void RaiseSceneLoaded() => sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
    }
}
