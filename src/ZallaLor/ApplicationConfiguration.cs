namespace ZallaLor;

/// <summary>
/// The net48 part of the startup that .NET 6+ generates for Windows Forms: visual styles on and
/// GDI+ compatible text rendering off.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Under Mono, visual styles open the X display. With no DISPLAY set (a headless --check
        // run) there is no window to style, so they stay off.
        if (Type.GetType("Mono.Runtime") is null || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
