namespace RadioAutomation.Infrastructure;

public static class AppPaths
{
    /// <summary>
    /// Directorio de datos. Por defecto %APPDATA%\RadioAutomation, pero se puede
    /// redirigir con la variable de entorno RADIOAUTOMATION_DATA_DIR (útil para
    /// portable o para tests aislados).
    /// </summary>
    public static string DataDirectory { get; } =
        Environment.GetEnvironmentVariable("RADIOAUTOMATION_DATA_DIR") is { Length: > 0 } overridden
            ? overridden
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RadioAutomation");

    /// <summary>
    /// Resolved on every access from DataDirectory, which is fixed once at type initialization, so
    /// a later change to RADIOAUTOMATION_DATA_DIR has no effect.
    /// </summary>
    public static string DatabasePath => Path.Combine(DataDirectory, "radioautomation.db");
    public static string LogsDirectory => Path.Combine(DataDirectory, "logs");
    public static string BackupsDirectory => Path.Combine(DataDirectory, "backups");

    /// <summary>
    /// CreateDirectory is a no-op for existing folders, so repeated calls are harmless; it creates
    /// missing parent folders too.
    /// </summary>
    public static void EnsureDirectoriesExist()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(BackupsDirectory);
    }
}
