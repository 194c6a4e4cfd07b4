// Stand-in for the old engine module UnityEngine.OldModule, merged whole into UnityEngine later.
namespace UnityEngine
{
    public class Terrain { public string Describe() => "old engine: OldModule Terrain"; }
}
