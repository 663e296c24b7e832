namespace RaldaVik;

/// <summary>
/// Where the app keeps its own files (settings.json, rolls/). Settable so tests can point it at a
/// temporary folder.
/// </summary>
public static class AppPaths
{
    public static string DataDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaVik");
}
