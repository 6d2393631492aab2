/*
 * Level-filtered wrappers around the plugin's BepInEx logger that prefix every message; Debug
 * messages are written at BepInEx Info level.
 */
using PeakBlackjack.Config;

namespace PeakBlackjack;

internal static class BlackjackLog
{
    private const string Prefix = "[PeakBlackjack] ";

    public static void Error(string message)
    {
        if (Enabled(BlackjackLogLevel.Error)) Plugin.Log.LogError(Prefix + message);
    }

    public static void Warning(string message)
    {
        if (Enabled(BlackjackLogLevel.Warning)) Plugin.Log.LogWarning(Prefix + message);
    }

    public static void Info(string message)
    {
        if (Enabled(BlackjackLogLevel.Info)) Plugin.Log.LogInfo(Prefix + message);
    }

    public static void Debug(string message)
    {
        if (Enabled(BlackjackLogLevel.Debug)) Plugin.Log.LogInfo(Prefix + message);
    }

    private static bool Enabled(BlackjackLogLevel level)
    {
        // Nothing is written before Plugin.Awake assigns the logger, and until LogLevel is bound
        // the filter falls back to Info.
        if (Plugin.Log == null) return false;
        var configured = Plugin.LogLevel != null
            ? Plugin.LogLevel.Value
            : BlackjackLogLevel.Info;
        return level <= configured;
    }
}
