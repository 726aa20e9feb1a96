/*
 * Drives a two-step WPF window: a disclaimer that must be scrolled to its end and agreed to, then
 * an installer view that finds the game's Paks folder and writes or removes three patch files
 * there. The Paks folder, found by automatic detection or by the folder picker, is kept in
 * _paksPath. Every install, uninstall and state check reads it, and it must be set before the
 * install button is enabled. Install and uninstall do their file work on a worker thread through
 * Task.Run, while log output reaches the UI through the dispatcher. The uninstall button follows
 * whether the patch's .utoc file exists in that folder.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MivaVik.Services;

namespace MivaVik;

public partial class MainWindow
{
    // ---------------------------------------------------------------
    // These must match the EXACT filenames expected by the game engine.
    // ---------------------------------------------------------------
    private static readonly string[] PatchExtensions = { ".utoc", ".ucas", ".pak" };

    /// <summary>
    /// Embedded resource names, paired by index with PatchExtensions: Install writes
    /// ResourceNames[i] to PatchPrefix + PatchExtensions[i], so both arrays must keep the same
    /// length and order.
    /// </summary>
    private static readonly string[] ResourceNames =
    {
        "patch.utoc",
        "patch.ucas",
        "patch.pak"
    };

    private const int SteamAppId = 3919360;
    /// <summary>
    /// Relative to the chosen game root. GameDetector holds the same value, and both must agree so
    /// that browsing and automatic detection resolve the same Paks folder.
    /// </summary>
    private const string PaksRelPath = @"GraveLayer\Content\Paks";
    // Patch file names as they must appear in the game's Paks folder
    /// <summary>
    /// Install writes PatchPrefix plus each extension, and uninstall deletes the same three names,
    /// so both sides derive their file names from this prefix.
    /// </summary>
    private const string PatchPrefix = "GraveLayer-Windows_P";

    /// <summary>
    /// Null until detection or the folder picker yields a Paks folder; the install and uninstall
    /// handlers return at once while it is null.
    /// </summary>
    private string? _paksPath;
    /// <summary>
    /// Latched once, so scrolling back up afterwards does not disable the agree checkbox again.
    /// </summary>
    private bool _disclaimerScrolledToBottom;

    public MainWindow()
    {
        InitializeComponent();
    }

    // ---------------------------------------------------------------
    // Disclaimer
    // ---------------------------------------------------------------
    private void DisclaimerScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The 10-pixel tolerance lets a near-bottom offset count: with ScrollableHeight 500, any
        // offset from 490 up unlocks the checkbox.
        if (sender is ScrollViewer sv && sv.VerticalOffset >= sv.ScrollableHeight - 10)
        {
            if (!_disclaimerScrolledToBottom)
            {
                _disclaimerScrolledToBottom = true;
                AgreeCheckbox.IsEnabled = true;
                ScrollHintText.Text = "✓ Můžeš pokračovat";
                ScrollHintText.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            }
        }
    }

    private void AgreeCheckbox_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so an indeterminate state keeps Continue disabled just
        // like an unchecked one.
        ContinueButton.IsEnabled = AgreeCheckbox.IsChecked == true;
    }

    private async void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        DisclaimerSection.Visibility = Visibility.Collapsed;
        InstallerSection.Visibility = Visibility.Visible;

        // The header image is awaited first, so detection starts only after the download finishes
        // or fails, which the five-second client timeout bounds.
        await LoadHeaderImage();
        await DetectGame();
    }

    // ---------------------------------------------------------------
    private async Task LoadHeaderImage()
    {
        // Any network or decode failure is swallowed; the header simply stays empty and detection
        // still runs afterwards.
        try
        {
            var headerUrl = $"https://shared.fastly.steamstatic.com/store_item_assets/steam/apps/{SteamAppId}/e6e1d31ece7ef227107103841a83c8ac42d9589a/header.jpg";
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(5);
            var bytes = await client.GetByteArrayAsync(headerUrl);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(bytes);
            // OnLoad makes EndInit read the whole stream at once, and Freeze makes the bitmap
            // immutable before it is assigned to the image control.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            GameHeaderImage.Source = bitmap;
        }
        catch { }
    }

    private async Task DetectGame()
    {
        SetStatus("Hledám hru...");
        Log("Hledám Dig Island...");

        // Registry and disk probing run on a worker thread; the await resumes on the UI thread, so
        // the controls below are set directly.
        var (gamePath, paksPath, source) = await Task.Run(GameDetector.Detect);

        if (paksPath != null)
        {
            _paksPath = paksPath;
            GamePathTextBox.Text = gamePath;
            SetStatus($"Hra nalezena ({source})", true);
            Log($"Nalezeno: {gamePath}");
            Log($"Paks: {paksPath}");
            // Uninstall follows whether the patch is in this Paks folder.
            CheckInstallState();
            InstallButton.IsEnabled = true;
        }
        else
        {
            // The install button is not enabled on this path, so the user must pick a folder with
            // Browse before installing.
            GamePathTextBox.Text = "";
            SetStatus("Hra nenalezena - vyber ručně", false);
            Log("Automatická detekce selhala.");
            Log("Klikni na 'Procházet' a vyber složku hry.");
        }
    }

    private void CheckInstallState()
    {
        if (_paksPath == null) return;
        // Only the .utoc file is checked, and its presence alone counts as installed.
        var mainFile = Path.Combine(_paksPath, PatchPrefix + ".utoc");
        UninstallButton.IsEnabled = File.Exists(mainFile);
        if (UninstallButton.IsEnabled)
            Log("Překlad je již nainstalován.");
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // The user picks the game root, not the Paks folder; the Paks path is built from it with
        // PaksRelPath.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Vyber složku hry Dig Island" };
        if (dlg.ShowDialog() == true)
        {
            var gamePath = dlg.FolderName;
            var paksPath = Path.Combine(gamePath, PaksRelPath);
            // Unlike automatic detection, which only requires the Paks directory to exist, a
            // picked folder must also contain the game's own base .utoc file.
            if (Directory.Exists(paksPath) && GameDetector.ValidatePaksDir(paksPath))
            {
                _paksPath = paksPath;
                GamePathTextBox.Text = gamePath;
                SetStatus("Hra ověřena", true);
                Log($"Vybráno: {gamePath}");
                CheckInstallState();
                InstallButton.IsEnabled = true;
            }
            else
            {
                SetStatus("Neplatná složka hry!", false);
                Log($"ERROR: {paksPath} neobsahuje GraveLayer-Windows.utoc");
            }
        }
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_paksPath == null) return;
        // Both buttons are disabled during the copy so neither handler can start again while files
        // are being written.
        InstallButton.IsEnabled = false;
        UninstallButton.IsEnabled = false;
        SetStatus("Instaluji...");

        Log("");
        Log("=== INSTALACE ===");

        try
        {
            // Exceptions thrown by Install on the worker thread surface at this await and land in
            // the catch below.
            await Task.Run(() => Install());
            SetStatus("Překlad nainstalován!", true);
            Log("");
            Log("════════════════════════════════");
            Log("   HOTOVO! Můžeš spustit hru.");
            Log("════════════════════════════════");
            // Install is left disabled after success; a later uninstall re-enables it.
            UninstallButton.IsEnabled = true;
            MessageBox.Show("Překlad byl úspěšně nainstalován!\n\nMůžeš spustit hru.", "Hotovo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetStatus("Instalace selhala!", false);
            Log($"ERROR: {ex.Message}");
            // Only install is re-enabled, so the user can retry.
            InstallButton.IsEnabled = true;
        }
    }

    private async void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_paksPath == null) return;
        // Nothing is touched unless the user answers Yes.
        if (MessageBox.Show("Opravdu chceš odinstalovat český překlad?", "Odinstalace",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        UninstallButton.IsEnabled = false;
        InstallButton.IsEnabled = false;
        SetStatus("Odinstalovávám...");

        Log("");
        Log("=== ODINSTALACE ===");

        try
        {
            await Task.Run(() =>
            {
                // Deletes exactly the three names Install writes, and skips absent ones silently,
                // so a partial set of files can still be removed.
                foreach (var ext in PatchExtensions)
                {
                    var dest = Path.Combine(_paksPath, PatchPrefix + ext);
                    if (File.Exists(dest))
                    {
                        File.Delete(dest);
                        Dispatcher.Invoke(() => Log($"  Smazán: {PatchPrefix}{ext}"));
                    }
                }
            });
        }
        catch (Exception ex)
        {
            SetStatus("Odinstalace selhala!", false);
            Log($"ERROR: {ex.Message}");
            // After a failed delete both buttons come back, since the folder may now hold some,
            // all or none of the patch files.
            UninstallButton.IsEnabled = true;
            InstallButton.IsEnabled = true;
            return;
        }

        SetStatus("Překlad odinstalován", true);
        Log("Hotovo - hra je zpět v původním stavu.");
        // Uninstall stays disabled because the patch files are gone.
        InstallButton.IsEnabled = true;
    }

    // ---------------------------------------------------------------
    // Install: write patch files from embedded resources directly to Paks.
    // ---------------------------------------------------------------
    private void Install()
    {
        // Resources are read from the running assembly, where the patch files are embedded under
        // the names in ResourceNames.
        var thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();

        for (int i = 0; i < PatchExtensions.Length; i++)
        {
            var fileName   = PatchPrefix + PatchExtensions[i];
            var destPath   = Path.Combine(_paksPath!, fileName);
            var resourceName = ResourceNames[i];

            // A resource missing from the assembly is logged as a warning and skipped. The loop
            // continues with the next extension, and Install still ends normally.
            using var stream = thisAssembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Dispatcher.Invoke(() => Log($"WARNING: Resource {resourceName} nenalezen"));
                continue;
            }

            // File.Create overwrites an existing file of the same name, so reinstalling replaces
            // the old patch files in place.
            using var fs = File.Create(destPath);
            stream.CopyTo(fs);
            // Converts bytes to mebibytes: a 52,428,800-byte file logs as 50.0 MB with the F1
            // format.
            var sizeMB = fs.Length / 1048576.0;
            Dispatcher.Invoke(() => Log($"  {fileName} ({sizeMB:F1} MB)"));
        }

        Dispatcher.Invoke(() => Log("Všechny soubory nainstalovány."));
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------
    private void SetStatus(string text, bool? success = null)
    {
        StatusText.Text = text;
        // The success argument picks the indicator brush: true for done, false for failed, and
        // null (the default) for work in progress.
        StatusIndicator.Fill = success switch
        {
            true => new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53)),
            false => new SolidColorBrush(Color.FromRgb(0xFF, 0x52, 0x52)),
            null => new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)),
        };
    }

    private void Log(string message)
    {
        // Marshals every append to the UI thread, so the worker-thread code in Install and the
        // uninstall task can call Log directly; Invoke blocks the caller until the text is
        // appended.
        Dispatcher.Invoke(() =>
        {
            LogText.AppendText(message + "\n");
            LogText.ScrollToEnd();
        });
    }
}
