// Stands in for the Unity engine's UI and scene loading: only the members the game's scripts call.
namespace UnityEngine.UI
{
    public class Image : Component { public Color color; }

    public class Slider : Component { public float value; }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string name) { Engine.Load(name); }
    }
}
