/*
 * Installs, updates and uninstalls the app for the current user. RunInstall waits for an earlier
 * process to end if asked, reads options from a window or, with --update, leaves both choices
 * unset. It then copies the executable into Store.Home, writes the uninstall entry and applies the
 * shortcut and startup choices. Uninstalling is split in two: BeginUninstall starts a temporary
 * copy, and that copy runs RunUninstall once the first process has exited. null in an option means
 * leave the current setting alone.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Metis;
public sealed record InstallOptions(bool? DesktopShortcut, bool? Startup, bool Launch);

/// <summary>
/// Installs the running executable into Store.Home as Metis.exe, registers its uninstaller under
/// HKCU, and removes all of it again on request.
/// </summary>
public static class Installer
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Metis";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static string Installed => Path.Combine(Store.Home, "Metis.exe");
    static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Métis.url");

    /// <summary>
    /// Waits for the process named by --wait-pid to end; one already gone is not waited for.
    /// </summary>
    static void WaitFor(string[] args)
    {
        var w = Array.IndexOf(args, "--wait-pid");
        // A missing flag, a missing value or a value that is not a number all mean no wait.
        if (w < 0 || w + 1 >= args.Length || !int.TryParse(args[w + 1], out var pid)) return;
        // GetProcessById throws ArgumentException when no such process exists, which counts as
        // already exited.
        try { using var process = Process.GetProcessById(pid); process.WaitForExit(); }
        catch (ArgumentException) { }
    }

    public static int RunInstall(Application application, string[] args)
    {
        WaitFor(args);
        // An update keeps the user's earlier choices: both options are left unset.
        var options = args.Contains("--update") ? new InstallOptions(null, null, true) : Ask(application);
        // 1 means the window was closed without choosing, and nothing has been changed yet.
        if (options is null) return 1;
        Directory.CreateDirectory(Store.Home);
        // The copy is skipped when already running from the install path; the case-insensitive
        // check fits Windows paths.
        if (!string.Equals(Path.GetFullPath(Environment.ProcessPath!), Installed, StringComparison.OrdinalIgnoreCase))
            File.Copy(Environment.ProcessPath!, Installed, true);
        // These values are what Windows lists under installed apps; UninstallString reruns the
        // installed exe with --uninstall.
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", "Métis");
            key.SetValue("DisplayVersion", Store.Version);
            key.SetValue("InstallLocation", Store.Home);
            key.SetValue("UninstallString", "\"" + Installed + "\" --uninstall");
        }
        // true writes a .url file pointing at the installed exe, false removes it, null leaves
        // whatever is there.
        if (options.DesktopShortcut == true)
            File.WriteAllText(Shortcut, $"[InternetShortcut]\r\nURL=file:///{Installed.Replace('\\', '/')}\r\nIconFile={Installed}\r\nIconIndex=0\r\n");
        else if (options.DesktopShortcut == false) File.Delete(Shortcut);
        if (options.Startup is bool startup)
        {
            // Same value as the Preferences box writes, so either place can undo the other.
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (startup) run.SetValue("Metis", "\"" + Installed + "\""); else run.DeleteValue("Metis", false);
        }
        if (options.Launch) Process.Start(new ProcessStartInfo(Installed) { UseShellExecute = true });
        return 0;
    }

    /// <summary>
    /// The first install's window; closing it without clicking the button cancels and gives null.
    /// </summary>
    static InstallOptions? Ask(Application application)
    {
        // The default button is Installer, so Enter confirms; the desktop box starts checked and
        // the startup box does not.
        var window = new Window { Title = "Installation · Métis " + Store.Version, Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Métis sera installé dans :\n" + Store.Home, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
        var desktop = new CheckBox { Content = "Créer un raccourci sur le bureau", IsChecked = true, Margin = new Thickness(0, 0, 0, 10) };
        var startup = new CheckBox { Content = "Lancer Métis au démarrage de Windows", Margin = new Thickness(0, 0, 0, 16) };
        var install = new Button { Content = "Installer", IsDefault = true, Padding = new Thickness(18, 8, 18, 8), HorizontalAlignment = HorizontalAlignment.Right };
        InstallOptions? chosen = null;
        install.Click += (_, _) => { chosen = new(desktop.IsChecked == true, startup.IsChecked == true, true); window.Close(); };
        panel.Children.Add(desktop); panel.Children.Add(startup); panel.Children.Add(install);
        window.Content = panel;
        // Run blocks until the window closes, so chosen is set only if the button was clicked
        // first.
        application.Run(window);
        return chosen;
    }

    /// <summary>
    /// A running executable cannot delete itself, so a temporary copy does the removal once this
    /// process has ended.
    /// </summary>
    public static int BeginUninstall(string[] args)
    {
        var copy = Path.Combine(Path.GetTempPath(), "Metis-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Environment.ProcessPath!, copy);
        // The copy gets this process's id so it waits for it to end before deleting the installed
        // files.
        Process.Start(new ProcessStartInfo(copy) { UseShellExecute = false, ArgumentList = { "--uninstall-run", "--wait-pid", Environment.ProcessId.ToString() } });
        return 0;
    }

    public static int RunUninstall(Application application, string[] args)
    {
        WaitFor(args);
        // Any answer but Yes returns 0 without removing anything.
        if (MessageBox.Show("Désinstaller Métis ? Le programme, le moteur, les modèles et les réglages seront supprimés de cet ordinateur.", "Métis", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return 0;
        File.Delete(Shortcut);
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)) run?.DeleteValue("Metis", false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        // Deleting Store.Home removes the program together with the engine, models and settings,
        // as the confirmation text says.
        if (Directory.Exists(Store.Home)) Directory.Delete(Store.Home, true);
        MessageBox.Show("Métis a été désinstallé.", "Métis");
        return 0;
    }
}
