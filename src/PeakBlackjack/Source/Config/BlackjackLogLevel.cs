namespace PeakBlackjack.Config;

/// <summary>Gespraechigkeit im BepInEx-Log; kleinere Werte sind strenger.</summary>
public enum BlackjackLogLevel { Error, Warning, Info, Debug }
