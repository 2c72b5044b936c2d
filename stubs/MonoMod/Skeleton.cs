// Stand-in for the mod libraries' IL hooking (not the real library): declarations to be filled from the mod's callers.
namespace MonoMod.RuntimeDetour { public class ILHook { } }
namespace MonoMod.Cil { internal static class NamespaceAnchor { } }
