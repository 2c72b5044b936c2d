// Stand-in for the game's helper library (not the real one).
namespace HG
{
    internal static class NamespaceAnchor { }
}
