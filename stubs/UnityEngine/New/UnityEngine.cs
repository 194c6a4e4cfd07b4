// Stand-in for the Unity engine's UnityEngine assembly AFTER the API changes (not the real
// engine). It publishes one update rule of every kind. An old member
// is kept only to carry its rule, and throws if still called; every new answer says "new engine".
using System;
using System.Collections.Generic;
using UnityEngine.Scripting.APIUpdating;

// The whole old assembly UnityEngine.OldModule (Terrain) is merged into UnityEngine.
[assembly: MovedFrom(true, sourceAssembly: "UnityEngine.OldModule")]

namespace UnityEngine.Scripting.APIUpdating
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Delegate)]
    public class MovedFromAttribute : Attribute
    {
        public MovedFromAttribute(bool autoUpdateAPI, string sourceNamespace = null, string sourceAssembly = null, string sourceClassName = null) { }
    }
}

namespace UnityEngine.Internal
{
    public static class APIUpdaterRuntimeHelpers
    {
        // Reached by calls to GameObject.GetComponent(string) whose type name the updater could not resolve.
        public static Component GetComponent(GameObject go, string sourceInfo, string typeName)
        {
            Console.WriteLine($"APIUpdaterRuntimeHelpers: GetComponent(\"{typeName}\") on {go.name} not resolved ({sourceInfo})");
            return null;
        }
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class UnityAPICompatibilityVersionAttribute : Attribute
    {
        public UnityAPICompatibilityVersionAttribute(string version, string[] configurationAssembliesHashes) { }
    }

    static class Gone
    {
        public static Exception Api(string api) => new NotSupportedException("old API called in the new engine: " + api);
    }

    public class GameObject
    {
        readonly List<Component> components = new List<Component>();
        public string name;
        public GameObject(string name) { this.name = name; }
        /// <summary>
        /// This stub constructs T itself and so requires new(), unlike Unity, whose
        /// AddComponent&lt;T&gt; has no new() constraint and has the engine create the component.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; components.Add(c); return c; }
        public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);
        /// <summary>
        /// In this stub GetComponent(string) always throws, unlike Unity, where it returns the
        /// attached component of the named type or null.
        /// </summary>
        [Obsolete("Use GetComponent<T>() (UnityUpgradable) -> string-based: UnityEngine")]
        public Component GetComponent(string type) => throw Gone.Api("GameObject.GetComponent(string)");

        [Obsolete("Activate() is now Enable() (UnityUpgradable) -> Enable")]
        public string Activate() => throw Gone.Api("GameObject.Activate()");
        public string Enable() => "new engine: GameObject.Enable()";

        [Obsolete("isVisible is now visible (UnityUpgradable) -> visible")]
        public string isVisible => throw Gone.Api("GameObject.isVisible");
        public string visible => "new engine: GameObject.visible";

        /// <summary>
        /// Here tag is a plain field holding fixed text, unlike Unity, where GameObject.tag is a
        /// property that reads and sets the object's tag.
        /// </summary>
        [Obsolete("tagName is now tag (UnityUpgradable) -> tag")]
        public string tagName = "marker: obsolete field GameObject.tagName read in the new engine";
        public string tag = "new engine: GameObject.tag";

        [Obsolete("Clicked is now Pressed (UnityUpgradable) -> Pressed")]
        public event Action<string> Clicked { add => throw Gone.Api("GameObject.Clicked"); remove => throw Gone.Api("GameObject.Clicked"); }
        public event Action<string> Pressed;
        public void Click() => Pressed?.Invoke("new engine: GameObject.Pressed");

        [Obsolete("Use SceneManager.GetActiveSceneName() (UnityUpgradable) -> [UnityEngine] UnityEngine.SceneManager.GetActiveSceneName()")]
        public string GetSceneName() => throw Gone.Api("GameObject.GetSceneName()");

        [Obsolete("Legacy flags are gone (UnityUpgradable) -> remove:")]
        public void SetLegacyFlags(int flags) => throw Gone.Api("GameObject.SetLegacyFlags(int)");

        [Obsolete("options are gone (UnityUpgradable) -> remove-parameters: 1")]
        public string SendMessage(string message, int options) => throw Gone.Api("GameObject.SendMessage(string, int)");
        public string SendMessage(string message) => $"new engine: GameObject.SendMessage({message})";

        [Obsolete("id was a long (UnityUpgradable) -> member-type: System.Int64")]
        public int id => 2002;

        public string AttachTo(Transform parent, string slot) => $"new engine: GameObject({name}).AttachTo({parent.gameObject.name}, {slot})";
    }

    public class Component
    {
        public GameObject gameObject;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        [Obsolete("Use GetComponent<Rigidbody>() (UnityUpgradable) -> property-get:")]
        public Rigidbody rigidbody => throw Gone.Api("Component.rigidbody");
        public override string ToString() => $"new engine: {GetType().Name} of {gameObject.name}";
    }

    public class Rigidbody : Component { }
    public class Collider : Component { }
    public class Transform : Component
    {
        [Obsolete("Use child.AttachTo(transform, slot) (UnityUpgradable) -> retarget: [UnityEngine] UnityEngine.GameObject.AttachTo(UnityEngine.Transform, [mscorlib] System.String)")]
        public string Attach(GameObject child, string slot) => throw Gone.Api("Transform.Attach(GameObject, string)");
    }

    public static class Application
    {
        /// <summary>
        /// In this stub LoadLevel always throws, unlike Unity, where Application.LoadLevel, though
        /// obsolete, still loaded the named level.
        /// </summary>
        [Obsolete("Use SceneManager.LoadScene (UnityUpgradable) -> [UnityEngine] UnityEngine.SceneManager.LoadScene([mscorlib] System.String)")]
        public static string LoadLevel(string name) => throw Gone.Api("Application.LoadLevel(string)");
        [Obsolete("Legacy mode is gone (UnityUpgradable) -> remove:")]
        public static void SetLegacyMode(bool on) => throw Gone.Api("Application.SetLegacyMode(bool)");
    }

    public static class SceneManager
    {
        public static string LoadScene(string name) => $"new engine: SceneManager.LoadScene({name})";
        public static string GetActiveSceneName() => "new engine: SceneManager.GetActiveSceneName()";
    }

    [Obsolete("Lamp is now Light (UnityUpgradable) -> [UnityEngine] UnityEngine.Light")]
    public class Lamp { }
    public class Light { public string Describe() => "new engine: Light"; }

    [MovedFrom(true, sourceClassName: "Sound")]
    public class AudioClip { public string Describe() => "new engine: AudioClip"; }

    [MovedFrom(true, "UnityEngine.Experimental")]
    public class Grid { public string Describe() => "new engine: UnityEngine.Grid"; }

    [MovedFrom(true, sourceAssembly: "UnityEngine.ExtraModule")]
    public class Compass { public string Describe() => "new engine: UnityEngine Compass"; }

    public class Terrain { public string Describe() => "new engine: UnityEngine Terrain"; }
}
