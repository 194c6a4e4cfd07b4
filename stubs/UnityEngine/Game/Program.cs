// Stand-in for a game's scripts, built against the OLD engine stand-in: it uses each changed API
// once, in the shape its update step rewrites, and prints one line per API ("label: answer", or
// "label: FAILED ..."). Exit code 0 when every line succeeded, else 1.
using System;
using UnityEngine;

static class Program
{
    static GameObject go;
    static int failures;

    static void Run(string label, Func<object> use)
    {
        try { Console.WriteLine(label + ": " + (use() ?? "null")); }
        catch (Exception e) { failures++; Console.WriteLine($"{label}: FAILED {e.GetType().FullName}: {e.Message}"); }
    }

    static int Main()
    {
        go = new GameObject("Player");
        go.AddComponent<Rigidbody>();
        go.AddComponent<Collider>();
        go.AddComponent<Transform>();

        Run("type-obsolete", () => new Lamp().Describe());
        Run("rename-method", () => go.Activate());
        Run("rename-property", () => go.isVisible);
        Run("rename-field", () => go.tagName);
        Run("rename-event", () => { string got = "not raised"; go.Clicked += s => got = s; go.Click(); return got; });
        Run("move-member", () => Application.LoadLevel("Main"));
        Run("instance-to-static", () => go.GetSceneName());
        Run("retarget", () => go.GetComponent<Transform>().Attach(new GameObject("Sword"), "hand"));
        Run("property-get", () => go.GetComponent<Collider>().rigidbody);
        Run("string-based", () => go.GetComponent("Collider"));
        Run("string-based-unresolved", () => go.GetComponent("NoSuchComponent"));
        Run("remove-static", () => { Application.SetLegacyMode(true); return "returned"; });
        Run("remove-instance", () => { go.SetLegacyFlags(3); return "returned"; });
        Run("remove-parameters", () => go.SendMessage("hello", 1));
        Run("member-type", () => go.id);
        Run("moved-namespace", () => new UnityEngine.Experimental.Grid().Describe());
        Run("moved-assembly", () => new Compass().Describe());
        Run("renamed-type", () => new Sound().Describe());
        Run("merged-assembly", () => new Terrain().Describe());

        return failures == 0 ? 0 : 1;
    }
}
