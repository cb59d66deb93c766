using System.IO;
using Caldevel.Interop;
using Microsoft.Win32;

namespace Caldevel.Infrastructure;

/// <summary>
/// De Windows-registratie van caldevel, per gebruiker (HKCU): "Openen met" voor afbeeldingen
/// en het automatisch starten bij aanmelden.
/// </summary>
internal static class ShellIntegration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    //  Dezelfde soorten als de bestandskiezer van caldevel.
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];

    private static string ExePath => Environment.ProcessPath!;

    private static string ApplicationKey => @"Software\Classes\Applications\" + Path.GetFileName(ExePath);

    private static string OpenCommandKey => ApplicationKey + @"\shell\open\command";

    private static string OpenCommand => $"\"{ExePath}\" \"%1\"";

    private static string AutostartCommand => $"\"{ExePath}\" --tray";

    /// <summary>
    /// Een eerdere caldevel kan vanaf een andere plek zijn geregistreerd (een verplaatste map, of
    /// van vóór de installer); registraties waarvan de exe er niet meer staat, gaan naar deze exe.
    /// </summary>
    public static void MigrateLegacyRegistration()
    {
        if (IsStale(ReadValue(RunKey, AppIdentity.Key), AutostartCommand))
            SetAutostart(true);
        if (IsStale(ReadValue(OpenCommandKey, null), OpenCommand))
            RegisterOpenWith();
    }

    public static void RegisterOpenWith()
    {
        using (var app = Registry.CurrentUser.CreateSubKey(ApplicationKey))
        {
            app.SetValue("FriendlyAppName", AppIdentity.DisplayName);
            using (var command = app.CreateSubKey(@"shell\open\command"))
                command.SetValue(null, OpenCommand);
            using var types = app.CreateSubKey("SupportedTypes");
            foreach (var extension in ImageExtensions)
                types.SetValue(extension, "");
        }

        NotifyShell();
    }

    public static void UnregisterOpenWith()
    {
        Registry.CurrentUser.DeleteSubKeyTree(ApplicationKey, throwOnMissingSubKey: false);
        NotifyShell();
    }

    public static bool IsOpenWithRegistered() => ReadValue(OpenCommandKey, null) != null;

    public static void SetAutostart(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            run.SetValue(AppIdentity.Key, AutostartCommand);
        else
            run.DeleteValue(AppIdentity.Key, throwOnMissingValue: false);
    }

    public static bool IsAutostartEnabled() => ReadValue(RunKey, AppIdentity.Key) != null;

    private static string? ReadValue(string key, string? name)
    {
        using var opened = Registry.CurrentUser.OpenSubKey(key);
        return opened?.GetValue(name) as string;
    }

    //  Verouderd: een ander commando waarvan de exe (het eerste stuk tussen aanhalingstekens) weg is.
    private static bool IsStale(string? command, string current) =>
        command != null && command != current
        && !File.Exists(command.Split('"', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());

    //  Verkenner leest de bestandskoppelingen pas opnieuw na deze melding.
    private static void NotifyShell() =>
        NativeMethods.SHChangeNotify(NativeMethods.SHCNE_ASSOCCHANGED, NativeMethods.SHCNF_IDLIST, 0, 0);
}
