// Stand-in for the mod API library (language tokens, prefab clones, stat hooks) (not the real one).
using UnityEngine;
namespace R2API
{
    public static class LanguageAPI { }
    public static class PrefabAPI { }
    public static class RecalculateStatsAPI { }
}
