/*
 * Static wrappers over a BepInEx log source; calls are silently dropped while Source is null.
 */
using BepInEx.Logging;

namespace CocoaBoss
{
    internal static class Log
    {
        public static ManualLogSource Source;
        public static void Info(object o) => Source?.LogInfo(o);
        public static void Warning(object o) => Source?.LogWarning(o);
        public static void Error(object o) => Source?.LogError(o);
    }
}
