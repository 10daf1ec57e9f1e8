/*
 * Starts the WPF launcher, or instead runs a self-updater mode and exits with the code that mode
 * returns. A normal start first takes an exclusive lock file in the launcher root, so only one
 * instance runs. It then keeps an optional health-file path from the command line, but only if the
 * file sits directly in the temp directory under the expected name, and then shows the main
 * window. The main window later calls ConfirmUpdateHealth, which writes "ok" to that file. The
 * lock is held until exit.
 */
using System;
using System.IO;
using System.Windows;
using Launcher.App.Services;
using Launcher.Core.Contracts;

namespace Launcher.App
{
    public partial class App : Application
    {
        private string? _updateHealthFile;
        private FileStream? _instanceLock;

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Runs before anything else, so every later step, including the self-updater mode,
            // sees WINDIR and SystemRoot set.
            EnsureWindowsBaseEnvironment();
            base.OnStartup(e);
            if (SelfUpdaterMode.IsRequested(e.Args))
            {
                // Explicit shutdown keeps any window the updater opens or closes from ending the
                // process before RunAsync returns its exit code.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown(await SelfUpdaterMode.RunAsync(e.Args));
                return;
            }
            try
            {
                var paths = LauncherPaths.CreateDefault();
                paths.EnsureCreated();
                // FileShare.None makes a second open of the same file throw IOException, which the
                // catch below treats as an instance already running; the stream stays open in the
                // field for the process lifetime.
                _instanceLock = new FileStream(Path.Combine(paths.Root, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                MessageBox.Show("Der Velrora-PZ-Launcher läuft bereits. Die zweite Instanz wird beendet.", "Launcher bereits geöffnet", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            // For arguments ["--update-health-file", "<path>"], the index is 0 and the path is
            // taken from index 1; a trailing flag with no value is ignored.
            var healthIndex = Array.FindIndex(e.Args, argument => argument.Equals("--update-health-file", StringComparison.OrdinalIgnoreCase));
            if (healthIndex >= 0 && healthIndex + 1 < e.Args.Length && IsValidUpdateHealthPath(e.Args[healthIndex + 1]))
            {
                _updateHealthFile = Path.GetFullPath(e.Args[healthIndex + 1]);
            }
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var main = new MainWindow();
            MainWindow = main;
            main.Show();
        }

        /// <summary>
        /// Fills only the missing variable(s), at process scope, with the parent of the system
        /// directory, e.g. C:\Windows\System32 gives C:\Windows; throws if that folder cannot be
        /// found.
        /// </summary>
        private static void EnsureWindowsBaseEnvironment()
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            var windows = Environment.GetEnvironmentVariable("WINDIR");
            var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
            if (!string.IsNullOrWhiteSpace(windows) && !string.IsNullOrWhiteSpace(systemRoot))
            {
                return;
            }
            var systemDirectory = Environment.SystemDirectory;
            var windowsRoot = string.IsNullOrWhiteSpace(systemDirectory)
                ? null
                : Directory.GetParent(systemDirectory)?.FullName;
            if (string.IsNullOrWhiteSpace(windowsRoot) || !Directory.Exists(windowsRoot))
            {
                throw new InvalidOperationException("Das Windows-Systemverzeichnis konnte nicht sicher bestimmt werden.");
            }
            if (string.IsNullOrWhiteSpace(windows))
            {
                Environment.SetEnvironmentVariable("WINDIR", windowsRoot, EnvironmentVariableTarget.Process);
            }
            if (string.IsNullOrWhiteSpace(systemRoot))
            {
                Environment.SetEnvironmentVariable("SystemRoot", windowsRoot, EnvironmentVariableTarget.Process);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disposing the stream releases the single-instance lock.
            _instanceLock?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Does nothing when no valid health path was given; the path is cleared only after a
        /// successful write, so a failed write leaves it set for another call.
        /// </summary>
        public void ConfirmUpdateHealth()
        {
            if (_updateHealthFile is null)
            {
                return;
            }
            try
            {
                File.WriteAllText(_updateHealthFile, "ok");
                _updateHealthFile = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts only a file directly inside the temp directory, named with the fixed prefix
        /// followed by a 32-hex-digit GUID in "N" format; a file in a subfolder of temp fails the
        /// directory comparison.
        /// </summary>
        internal static bool IsValidUpdateHealthPath(string path)
        {
            try
            {
                var full = Path.GetFullPath(path);
                // Forcing exactly one trailing separator stops a temp root like "...\Temp" from
                // matching a sibling such as "...\Temp2".
                var tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) +
                    Path.DirectorySeparatorChar;
                if (!full.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                var fileName = Path.GetFileName(full);
                return string.Equals(Path.GetDirectoryName(full)?.TrimEnd(Path.DirectorySeparatorChar),
                        tempRoot.TrimEnd(Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase) &&
                    fileName.StartsWith("MelnoTor-health-", StringComparison.Ordinal) &&
                    Guid.TryParseExact(fileName["MelnoTor-health-".Length..], "N", out _);
            }
            catch (Exception exception) when (
                exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // Malformed or overlong paths are rejected instead of aborting startup.
                return false;
            }
        }
    }
}
