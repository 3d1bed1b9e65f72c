// Stand-in for Unity's UnityEngine: only the members the plug-in and the example call. No engine
// runs here; GUILayout prints what it draws, and the example's `click` stands for the mouse.
namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        /// <summary>As in Unity, a destroyed object counts as absent.</summary>
        public static implicit operator bool(Object? value) => value is not null && !value._destroyed;
        public static void Destroy(Object value) => value._destroyed = true;
    }

    public class MonoBehaviour : Object { }

    public struct Vector3 { public float x, y, z; }

    public static class GUILayout
    {
        /// <summary>The text of the button the mouse clicks in this pass, if any.</summary>
        public static string? Clicked;

        public static void Label(string text) => Console.WriteLine($"[GUI] {text}");

        public static bool Button(string text)
        {
            Console.WriteLine($"[GUI] [{text}]");
            return text == Clicked;
        }
    }
}
