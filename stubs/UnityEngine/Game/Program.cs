// Stand-in for a game's scripts, built against the OLD engine stand-in: it uses each changed API
// once, in the shape its update step rewrites (those that put code before a call once more, with a
// conditional last argument, so that a branch goes to the call), and prints one line per API ("label: answer", or
// "label: FAILED ..."). Exit code 0 when every line succeeded, else 1.
using System;
using UnityEngine;

static class Program
{
    static GameObject go;
    static bool never = false;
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
        // A conditional's second arm jumps to the call; a rewrite before it in the same method moves the call.
        Run("instance-to-static-branch", () => { go.SendMessage("x", 1); return (never ? null : go).GetSceneName(); });
        Run("retarget-branch", () => go.GetComponent<Transform>().Attach(new GameObject("Sword"), never ? "foot" : "hand"));
        Run("string-based-branch", () => { go.SendMessage("x", 1); return go.GetComponent(never ? "Rigidbody" : "Collider"); });
        Run("remove-static-branch", () => { go.SendMessage("x", 1); Application.SetLegacyMode(never ? false : go != null); return "returned"; });
        Run("remove-instance-branch", () => { go.SendMessage("x", 1); go.SetLegacyFlags(never ? 4 : 3); return "returned"; });
        Run("remove-parameters-branch", () => go.SendMessage("hello", never ? 2 : 1));

        return failures == 0 ? 0 : 1;
    }
}
