namespace MiroNo.RhinoPlugin;

/// <summary>
/// Where the plug-in keeps its settings and history (the roaming app data folder), its temporary
/// exports, the debug flag and the debug log.
/// </summary>
internal static class PluginPaths
{
    public static string AppDataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiroNo_Rhino");

    public static string TempDir => Path.Combine(Path.GetTempPath(), "MiroNo_Rhino");

    /// <summary>Debug mode (logging, test URLs) is on while this file exists.</summary>
    public static string DebugFlagFile => Path.Combine(AppDataDir, "debug-log.flag");

    public static string LogFile => Path.Combine(AppDataDir, "debug.log");
}
