namespace Dalrivel.Core;

/// <summary>
/// Where DesktopRegistration writes: registry keys relative to HKEY_CURRENT_USER and the shortcut
/// file. Tests or a second install pass other paths.
/// </summary>
public sealed record DesktopRegistrationPaths(string ProtocolKey, string UninstallKey, string Shortcut)
{
    /// <summary>
    /// The per-user handler of the dalrivel scheme, the uninstall entry and the Start-menu
    /// shortcut. A property, so the Start-menu folder is looked up only when it is used.
    /// </summary>
    public static DesktopRegistrationPaths CurrentUser => new(
        @"Software\Classes\dalrivel",
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DALRIVEL",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DALRIVEL.lnk"));
}
