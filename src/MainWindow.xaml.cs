/*
 * Runs a single-window installer: on startup it picks a default install folder and loads licence
 * text, and the install button downloads a zip package to a temporary file, extracts it into the
 * chosen folder, records licence acceptance, then optionally creates shortcuts and launches the
 * program. BtnInstall_Click drives the whole sequence and calls ResolveEntryPath,
 * RecordEulaAcceptedInAppData and CreateShortcut in that order. The shared _cts field links
 * installation to BtnCancel_Click: while it is set, Cancel aborts the running install; once
 * cleared, Cancel closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DaldeNor.Installer
{
    public partial class MainWindow : Window
    {
        private const string PackageUrl = "https://update.vendor.example/mycmd/update.zip";
        private const string EulaUrl = "https://update.vendor.example/Licence.txt";
        /// <summary>
        /// Non-null only while an installation is running; BtnCancel_Click uses this to choose
        /// between cancelling and closing.
        /// </summary>
        private CancellationTokenSource? _cts;

        public MainWindow()
        {
            InitializeComponent();

            // The default is accepted only if a test file can be created and deleted there;
            // otherwise a per-user folder under local application data is used. The probe creates
            // the directory, which stays even if another path is chosen later.
            string defaultPath = @"C:\MyCMD";
            try
            {
                string testFile = Path.Combine(defaultPath, ".write_test");
                Directory.CreateDirectory(defaultPath);
                File.WriteAllText(testFile, "ok");
                File.Delete(testFile);
            }
            catch
            {
                defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DaldeNor");
            }
            TxtInstallPath.Text = defaultPath;

            // Licence loading waits for Loaded, so the EULA text box already exists when it is
            // filled asynchronously.
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadEulaTextAsync();
        }

        /// <summary>
        /// Tries three sources in turn and stops at the first usable one: the downloaded licence
        /// decoded as code page 1250, the Licence.txt next to the executable read as UTF-8, then
        /// the built-in text. Every failure is swallowed so the next source is tried.
        /// </summary>
        private async Task LoadEulaTextAsync()
        {
            try
            {
                // Register code pages encoding for Windows-1250 support
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                // The short six-second timeout keeps the window from waiting long for the licence
                // before using a fallback.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(6);
                byte[] data = await client.GetByteArrayAsync(EulaUrl);

                System.Text.Encoding enc;
                try
                {
                    // Code page 1250 can only be resolved after the provider registration above;
                    // if it still fails, the bytes are decoded as UTF-8 instead.
                    enc = System.Text.Encoding.GetEncoding(1250);
                }
                catch
                {
                    enc = System.Text.Encoding.UTF8;
                }

                string text = enc.GetString(data);
                // A download that decodes to empty or whitespace-only text is treated like a
                // failure and falls through to the local file.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    TxtEula.Text = text;
                    return;
                }
            }
            catch { }

            try
            {
                // Fallback to local Licence.txt file
                string localLicence = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Licence.txt");
                if (File.Exists(localLicence))
                {
                    TxtEula.Text = File.ReadAllText(localLicence, System.Text.Encoding.UTF8);
                    return;
                }
            }
            catch { }

            TxtEula.Text = "Licenční podmínky k používání software TorsaVex Commander\n\n" +
                           "Distribuce: vendor.example (Example Distribution, s.r.o.)\n" +
                           "Zákaznická podpora: helpdesk@vendor.example, tel. +420 000 000 000\n\n" +
                           "Používáním software uživatel souhlasí s licenčními podmínkami a bere na vědomí rozsah práv a povinností.";
        }

        private void ChkAgreeEula_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true treats an indeterminate
            // checkbox the same as unchecked.
            BtnInstall.IsEnabled = ChkAgreeEula.IsChecked == true;
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Vyberte cílovou složku pro instalaci TorsaVex Commander",
                InitialDirectory = Directory.Exists(TxtInstallPath.Text) ? TxtInstallPath.Text : @"C:\"
            };

            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
            {
                TxtInstallPath.Text = dialog.FolderName;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // During an install this only signals the token; the window stays open and the install
            // handler's cancel branch restores the controls.
            if (_cts != null)
            {
                _cts.Cancel();
                return;
            }
            Close();
        }

        private async void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            // Rechecks agreement even though the button is disabled without it, so the handler
            // never proceeds without consent.
            if (ChkAgreeEula.IsChecked != true)
            {
                MessageBox.Show("Pro instalaci je nutné potvrdit souhlas s licenčními podmínkami.", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string installPath = TxtInstallPath.Text.Trim();
            if (string.IsNullOrWhiteSpace(installPath))
            {
                MessageBox.Show("Zadejte prosím platnou cílovou složku pro instalaci.", "Upozornění", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Path and agreement controls are locked for the whole run, but the shortcut and
            // launch checkboxes stay enabled and are read only after extraction, so changing them
            // mid-download still takes effect.
            BtnInstall.IsEnabled = false;
            TxtInstallPath.IsEnabled = false;
            ChkAgreeEula.IsEnabled = false;
            ProgressSection.Visibility = Visibility.Visible;

            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // A GUID in the file name gives each run its own temporary zip, which the finally
            // block deletes.
            string tempZip = Path.Combine(Path.GetTempPath(), $"mycmd_setup_{Guid.NewGuid()}.zip");

            try
            {
                TxtStatus.Text = "Stahování balíčku z update.vendor.example...";
                ProgressBarInstall.Value = 0;
                TxtProgressPercent.Text = "0 %";

                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromMinutes(10);

                // Download update.zip with progress tracking
                using (var response = await httpClient.GetAsync(PackageUrl, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    // A missing Content-Length becomes -1, which switches the progress display
                    // below to a megabytes-only readout.
                    long totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
                    using (var fileStream = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None, 262144, true))
                    {
                        byte[] buffer = new byte[131072];
                        long totalRead = 0;
                        int bytesRead;
                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                        long lastRead = 0;
                        TimeSpan lastTime = stopwatch.Elapsed;

                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                            totalRead += bytesRead;

                            // The UI is refreshed at most about every 200 ms rather than after
                            // every 128 KB chunk.
                            if (stopwatch.Elapsed - lastTime >= TimeSpan.FromMilliseconds(200))
                            {
                                double dtSec = (stopwatch.Elapsed - lastTime).TotalSeconds;
                                // Speed is the bytes since the last refresh over the elapsed
                                // seconds, e.g. 5 MB read in 0.25 s gives 20.00 MB/s; the 0.001
                                // floor prevents division by zero.
                                double speed = (totalRead - lastRead) / (1024.0 * 1024.0) / Math.Max(0.001, dtSec);
                                lastRead = totalRead;
                                lastTime = stopwatch.Elapsed;

                                if (totalBytes > 0)
                                {
                                    double percent = (double)totalRead / totalBytes * 100.0;
                                    // The download fills only the first 90 % of the bar, e.g. 50 %
                                    // downloaded shows the bar at 45 while the text says 50 %,
                                    // leaving room for the extraction steps at 92 and 100.
                                    ProgressBarInstall.Value = Math.Min(90.0, percent * 0.9);
                                    TxtProgressPercent.Text = $"{percent:F0} %";
                                    // Megabyte counts use integer division, so 1.5 MB is shown as
                                    // 1 MB.
                                    TxtSpeed.Text = $"Rychlost: {speed:F2} MB/s ({totalRead / (1024 * 1024)} MB z {totalBytes / (1024 * 1024)} MB)";
                                }
                                else
                                {
                                    TxtProgressPercent.Text = $"{totalRead / (1024 * 1024)} MB";
                                    TxtSpeed.Text = $"Rychlost: {speed:F2} MB/s";
                                }
                            }
                        }
                    }
                }

                TxtStatus.Text = "Instalace a rozbalování souborů...";

                // Extraction
                ProgressBarInstall.Value = 92;
                TxtProgressPercent.Text = "92 %";
                TxtSpeed.Text = "Rozbalování balíčku...";

                if (!Directory.Exists(installPath))
                {
                    Directory.CreateDirectory(installPath);
                }

                // Extraction runs on a worker thread so the window stays responsive; the token
                // only prevents the task from starting, and the extraction loop does not check it
                // once running.
                await Task.Run(() =>
                {
                    string basePath = Path.GetFullPath(installPath);
                    // The trailing separator makes the prefix check in ResolveEntryPath match
                    // whole folder names, so a base of C:\App\ does not match C:\AppOther\file.
                    if (!basePath.EndsWith(Path.DirectorySeparatorChar))
                    {
                        basePath += Path.DirectorySeparatorChar;
                    }

                    using (ZipArchive archive = ZipFile.OpenRead(tempZip))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // An entry with an empty Name is a directory entry, such as "bin/",
                            // and only its folder is created.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                string dirPath = ResolveEntryPath(basePath, entry.FullName);
                                if (!Directory.Exists(dirPath))
                                {
                                    Directory.CreateDirectory(dirPath);
                                }
                                continue;
                            }

                            string destPath = ResolveEntryPath(basePath, entry.FullName);
                            string? parentDir = Path.GetDirectoryName(destPath);
                            if (!Directory.Exists(parentDir))
                            {
                                Directory.CreateDirectory(parentDir!);
                            }
                            // Existing files are overwritten, so reinstalling into the same folder
                            // replaces older files.
                            entry.ExtractToFile(destPath, overwrite: true);
                        }
                    }
                }, ct);

                // Record EULA acceptance in the user's application data
                RecordEulaAcceptedInAppData();

                ProgressBarInstall.Value = 100;
                TxtProgressPercent.Text = "100 %";
                TxtStatus.Text = "Instalace byla úspěšně dokončena!";

                // Create shortcuts
                string exePath = Path.Combine(installPath, "DaldeNor.exe");
                // DaldeNor.exe is preferred and MC.exe is the fallback; if neither exists, no
                // shortcuts are created and nothing is launched, but the success message is still
                // shown.
                if (!File.Exists(exePath))
                {
                    exePath = Path.Combine(installPath, "MC.exe");
                }

                if (File.Exists(exePath))
                {
                    if (ChkDesktopShortcut.IsChecked == true)
                    {
                        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                        string shortcutPath = Path.Combine(desktopPath, "TorsaVex Commander.lnk");
                        CreateShortcut(shortcutPath, exePath, installPath);
                    }

                    if (ChkStartMenuShortcut.IsChecked == true)
                    {
                        string startMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                        string shortcutPath = Path.Combine(startMenuPath, "TorsaVex Commander.lnk");
                        CreateShortcut(shortcutPath, exePath, installPath);
                    }
                }

                TxtSpeed.Text = "Hotovo.";

                if (ChkLaunchAfter.IsChecked == true && File.Exists(exePath))
                {
                    // UseShellExecute starts the program as a separate process independent of the
                    // installer, which closes right after the message box.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = installPath,
                        UseShellExecute = true
                    });
                }

                MessageBox.Show($"Aplikace TorsaVex Commander byla úspěšně nainstalována do:\n{installPath}",
                                "Instalace dokončena", MessageBoxButton.OK, MessageBoxImage.Information);

                Close();
            }
            catch (OperationCanceledException)
            {
                TxtStatus.Text = "Instalace byla zrušena uživatelem.";
                // The install button comes back only if the agreement box is still checked; the
                // progress section stays visible with the status text.
                BtnInstall.IsEnabled = ChkAgreeEula.IsChecked == true;
                TxtInstallPath.IsEnabled = true;
                ChkAgreeEula.IsEnabled = true;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = $"Chyba: {ex.Message}";
                MessageBox.Show($"Během instalace došlo k chybě:\n\n{ex.Message}", "Chyba instalace", MessageBoxButton.OK, MessageBoxImage.Error);
                BtnInstall.IsEnabled = ChkAgreeEula.IsChecked == true;
                TxtInstallPath.IsEnabled = true;
                ChkAgreeEula.IsEnabled = true;
            }
            finally
            {
                // Clearing the source makes the Cancel button close the window again after
                // success, failure or cancellation.
                _cts = null;

                // Cleanup temporary package
                try
                {
                    if (File.Exists(tempZip))
                    {
                        // The temporary package is removed on every outcome, and a failed delete
                        // is ignored so it cannot replace the original error.
                        File.Delete(tempZip);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Resolves an entry name against the base folder and throws IOException when the
        /// normalised result does not start with that folder, e.g. "../x.dll" resolving to the
        /// base's parent aborts the whole installation. The comparison ignores case, matching
        /// Windows paths.
        /// </summary>
        private static string ResolveEntryPath(string basePath, string entryName)
        {
            string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"Položka balíčku '{entryName}' směřuje mimo cílovou složku.");
            }
            return fullPath;
        }

        /// <summary>
        /// Merges into an existing license.json, keeping every current property and adding or
        /// replacing EulaAccepted and EulaAcceptedDate; without a file it writes a new object with
        /// camelCase names and isLicensed false. Any error, including unparsable JSON, is swallowed
        /// and leaves the file as it was.
        /// </summary>
        private static void RecordEulaAcceptedInAppData()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DaldeNor");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string path = Path.Combine(dir, "license.json");
                if (File.Exists(path))
                {
                    using var existing = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                    var dict = new Dictionary<string, object>();
                    foreach (var prop in existing.RootElement.EnumerateObject())
                    {
                        // Clone copies each value out of the JsonDocument so it stays usable after
                        // the document is disposed at the end of this block.
                        dict[prop.Name] = prop.Value.Clone();
                    }
                    dict["EulaAccepted"] = true;
                    dict["EulaAcceptedDate"] = DateTime.Now;

                    var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                    File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(dict, opts));
                }
                else
                {
                    var newLicense = new
                    {
                        customerId = "",
                        isLicensed = false,
                        eulaAccepted = true,
                        eulaAcceptedDate = DateTime.Now
                    };

                    var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                    File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(newLicense, opts));
                }
            }
            catch { }
        }

        /// <summary>
        /// First tries the WScript.Shell COM object directly; if that is unavailable or throws, it
        /// runs the same steps through a hidden PowerShell process. Failures of both attempts are
        /// ignored, so a missing shortcut never fails the installation.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetExePath, string workingDirectory)
        {
            try
            {
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType != null)
                {
                    dynamic shell = Activator.CreateInstance(shellType)!;
                    if (shell != null)
                    {
                        dynamic shortcut = shell.CreateShortcut(shortcutPath);
                        shortcut.TargetPath = targetExePath;
                        shortcut.WorkingDirectory = workingDirectory;
                        // The description is set only on the COM route; the PowerShell fallback
                        // does not set one.
                        shortcut.Description = "TorsaVex Commander - Dvoupanelový správce souborů";
                        shortcut.Save();
                        return;
                    }
                }
            }
            catch { }

            try
            {
                // Each value is placed inside a PowerShell single-quoted string, where a literal
                // quote is written as two quotes, so paths containing an apostrophe stay intact.
                string psScript = $"$ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut('{shortcutPath.Replace("'", "''")}'); $s.TargetPath = '{targetExePath.Replace("'", "''")}'; $s.WorkingDirectory = '{workingDirectory.Replace("'", "''")}'; $s.Save()";
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{psScript}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // Waits at most three seconds; if PowerShell has not finished by then, the
                    // installer continues without waiting further.
                    p?.WaitForExit(3000);
                }
            }
            catch { }
        }
    }
}
