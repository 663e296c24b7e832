namespace RaldaVik;

/// <summary>The app's identity as shown in About and written to exported files.</summary>
public static class AppInfo
{
    public const string Version = "1.0.0";
}
