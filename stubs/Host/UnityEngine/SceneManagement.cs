// Stand-in for the engine's scene manager: the active scene's name and the sceneLoaded event; not the real engine.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        private readonly string _name;
        internal Scene(string name) { _name = name; }
        public string name => _name;
        public bool isLoaded => _name != null && SceneManager.loaded.Contains(_name);
    }

    public class SceneManager
    {
        internal static string activeName = "Init";
        internal static readonly List<string> loaded = new() { "Init" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new(activeName);
        public static Scene GetSceneByName(string name) => loaded.Contains(name) ? new Scene(name) : default;

        /// <summary>Stand-in only (the plug-in never loads scenes): Single destroys the objects not kept with
        /// DontDestroyOnLoad and makes the scene active; then sceneLoaded is raised.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in GameObject.All.ToArray())
                    if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad) Object.DestroyImmediate(go);
                loaded.Clear();
                activeName = sceneName;
            }
            if (!loaded.Contains(sceneName)) loaded.Add(sceneName);
            sceneLoaded?.Invoke(new Scene(sceneName), mode);
        }
    }
}
