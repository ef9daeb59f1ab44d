// Stand-in for Unity's engine: SceneManager and Scene. Scenes are built in code: the Player registers a builder per
// scene name (UnityEngine.StandIn.Engine.RegisterScene); LoadScene replaces the loaded scenes at the next frame.
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene
    {
        readonly Engine.SceneData data;
        internal Scene(Engine.SceneData data) { this.data = data; }

        public string name => data?.name;
        public int handle => data?.handle ?? 0;

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object o) => o is Scene s && s.data == data;
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);

        public static void LoadScene(string sceneName)
        {
            if (!Engine.HasScene(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            Engine.RequestScene(sceneName);
        }

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
    }
}
