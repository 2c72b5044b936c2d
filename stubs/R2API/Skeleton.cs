// Stand-in for the mod API library (not the real library): declarations to be filled from the mod's callers.
namespace R2API
{
    public static class LanguageAPI { }
    public static class PrefabAPI { }
    public static class RecalculateStatsAPI { }
}
