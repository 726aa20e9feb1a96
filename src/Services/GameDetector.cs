/*
 * Looks for the game's install folder, first through registry-based sources and then through a
 * fixed list of drive paths, returning the first candidate whose Paks subfolder exists.
 * FindSteamGame supplies only a root folder; Detect appends PaksRelPath to it and checks that
 * directory. When that directory is absent, the search falls through to the fixed paths.
 * ValidatePaksDir is a separate, stricter check used for folders the user picks by hand. Every
 * probe only reads the registry and file system.
 */
using System.IO;
using Microsoft.Win32;

namespace MivaVik.Services;

/// <summary>
/// Detects the installation path of Dig Island on disk.
/// Priority: Steam Uninstall registry → Steam libraryfolders.vdf → common paths.
/// </summary>
public static class GameDetector
{
    /// <summary>
    /// Used to build the per-app uninstall registry key name in FindSteamGame; it holds the same
    /// value as the constant in MainWindow.
    /// </summary>
    private const int SteamAppId = 3919360;
    private const string GameExe = "GraveLayer-Win64-Shipping.exe";
    private const string PaksRelPath = @"GraveLayer\Content\Paks";

    /// <summary>Returns (gamePath, paksPath, detectionSource) or nulls.</summary>
    public static (string? game, string? paks, string source) Detect()
    {
        // 1) Steam registry Uninstall key
        var fromReg = FindSteamGame();
        // A registry hit without a Paks folder does not end the search; the fixed paths are tried
        // next.
        if (fromReg != null)
        {
            var paks = Path.Combine(fromReg, PaksRelPath);
            if (Directory.Exists(paks))
                return (fromReg, paks, "Steam (registr)");
        }

        // 2) Common paths
        string[] commonPaths =
        {
            @"C:\Program Files (x86)\Steam\steamapps\common\Grave Layer",
            @"C:\Program Files\Steam\steamapps\common\Grave Layer",
            @"D:\SteamLibrary\steamapps\common\Grave Layer",
            @"E:\SteamLibrary\steamapps\common\Grave Layer",
            @"F:\SteamLibrary\steamapps\common\Grave Layer",
        };

        // Paths are tried in list order, and the first one with a Paks folder wins.
        foreach (var path in commonPaths)
        {
            if (!Directory.Exists(path)) continue;
            var paks = Path.Combine(path, PaksRelPath);
            if (Directory.Exists(paks))
                return (path, paks, "Steam (common path)");
        }

        // Null paths signal failure, and the caller tests only the Paks path.
        return (null, null, "nenalezeno");
    }

    private static string? FindSteamGame()
    {
        // Each probe has its own empty catch, so a missing key, denied access or unreadable file
        // just moves on to the next probe.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App {SteamAppId}");
            var loc = key?.GetValue("InstallLocation") as string;
            if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc))
                return loc;
        }
        catch { }

        try
        {
            // WOW6432Node is where 32-bit registrations appear on 64-bit Windows, so it is tried
            // after the native registry view.
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Steam App {SteamAppId}");
            var loc = key?.GetValue("InstallLocation") as string;
            if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc))
                return loc;
        }
        catch { }

        // Steam root + libraryfolders.vdf fallback
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valve\Steam");
            var steamPath = key?.GetValue("SteamPath") as string;
            if (steamPath != null)
            {
                var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    // Simple VDF parser: look for "path" lines
                    foreach (var line in File.ReadAllText(vdf).Split('\n'))
                    {
                        if (line.Contains("\"path\""))
                        {
                            // Splitting on quotes turns a line of the form tab "path" tab
                            // "D:\\Lib" into tab, path, tab, D:\\Lib and the rest, so parts[3]
                            // holds the value. A trailing carriage return stays in the last part
                            // and never reaches it.
                            var parts = line.Split('"');
                            if (parts.Length >= 4)
                            {
                                // The file stores each backslash doubled, so D:\\Lib becomes
                                // D:\Lib.
                                var libPath = parts[3].Replace(@"\\", @"\");
                                var game = Path.Combine(libPath, "steamapps", "common", "Grave Layer");
                                // Libraries are checked in file order, and the first one holding
                                // the game folder is returned.
                                if (Directory.Exists(game)) return game;
                            }
                        }
                    }
                }
            }
        }
        catch { }

        return null;
    }

    public static bool ValidatePaksDir(string paksPath)
    {
        // Requires the game's base .utoc file, not the patch files, so it accepts the folder
        // whether or not the patch is installed.
        var mainUtoc = Path.Combine(paksPath, "GraveLayer-Windows.utoc");
        return Directory.Exists(paksPath) && File.Exists(mainUtoc);
    }
}
