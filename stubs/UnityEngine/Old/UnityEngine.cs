// Stand-in for the Unity engine's UnityEngine assembly BEFORE the API changes (not the real
// engine): only what the game in ../Game uses. Every answer says "old engine".
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GameObject
    {
        readonly List<Component> components = new List<Component>();
        public string name;
        public GameObject(string name) { this.name = name; }
        /// <summary>
        /// Unlike Unity, where AddComponent creates and attaches the component itself and T needs
        /// no parameterless constructor, this stub calls new T() and keeps the component in a plain
        /// list.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; components.Add(c); return c; }
        public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);
        public Component GetComponent(string type) => components.Find(c => c.GetType().Name == type);

        public string Activate() => "old engine: GameObject.Activate()";
        public string isVisible => "old engine: GameObject.isVisible";
        public string tagName = "old engine: GameObject.tagName";
        public event Action<string> Clicked;
        public void Click() => Clicked?.Invoke("old engine: GameObject.Clicked");
        public string GetSceneName() => "old engine: GameObject(" + name + ").GetSceneName()";
        public void SetLegacyFlags(int flags) { }
        public string SendMessage(string message, int options) => $"old engine: GameObject.SendMessage({message}, {options})";
        public long id => 1001;
    }

    public class Component
    {
        public GameObject gameObject;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public override string ToString() => $"old engine: {GetType().Name} of {gameObject.name}";
    }

    public class Rigidbody : Component { }
    public class Collider : Component { }
    public class Transform : Component
    {
        public string Attach(GameObject child, string slot) => $"old engine: Transform({gameObject.name}).Attach({child.name}, {slot})";
    }

    public static class Application
    {
        public static string LoadLevel(string name) => $"old engine: Application.LoadLevel({name})";
        public static void SetLegacyMode(bool on) { }
    }

    public class Lamp { public string Describe() => "old engine: Lamp"; }
    public class Sound { public string Describe() => "old engine: Sound"; }
}

namespace UnityEngine.Experimental
{
    public class Grid { public string Describe() => "old engine: UnityEngine.Experimental.Grid"; }
}
