// Stand-in for the game's helper library (not the real library): declarations to be filled from the mod's callers.
namespace HG { internal static class NamespaceAnchor { } }
