// Stand-in for the old engine module UnityEngine.ExtraModule: Compass moves into UnityEngine later.
namespace UnityEngine
{
    public class Compass { public string Describe() => "old engine: ExtraModule Compass"; }
}
