// Stand-in for the mod libraries' IL hooks, handed on to Lib.Harmony (not the real one).
namespace MonoMod.RuntimeDetour
{
    public class ILHook { }
}
namespace MonoMod.Cil
{
    internal static class NamespaceAnchor { }
}
