// Stand-in for the game's helper library (not the real one): the mod imports the namespace but uses none of
// its types, so it holds one anchor type only.
namespace HG
{
    internal static class NamespaceAnchor { }
}
