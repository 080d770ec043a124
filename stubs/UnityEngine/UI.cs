// Stand-in for the Unity engine (UnityEngine): UnityEvent, UI Button, SceneManager, TextMeshPro input field.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action call) { if (call != null) _listeners.Add(call); }
        public void Invoke()
        {
            foreach (var l in _listeners.ToArray())
            {
                try { l(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        /// <summary>Driver API: a click, as Unity's pointer handler does it (only when active, enabled and interactable).</summary>
        public void Click() { if (isActiveAndEnabled && interactable) onClick.Invoke(); }
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal static string activeSceneName;
        /// <summary>Driver API: the name of the scene loaded last.</summary>
        public static string activeScene => activeSceneName;
        /// <summary>Driver API: build() creates the scene's objects when the scene loads.</summary>
        public static void Register(string sceneName, Action build) => Engine.scenes[sceneName] = build;
        /// <summary>Unloads the current scene and builds the named one now.</summary>
        public static void LoadScene(string sceneName) => Engine.LoadSceneNow(sceneName);
        /// <summary>Unloads the current scene and builds the named one at the end of the current frame.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (!Engine.scenes.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been registered (SceneManager.Register).");
                return null;
            }
            var op = new AsyncOperation();
            Engine.pendingLoads.Add((sceneName, op));
            return op;
        }
    }
}
