/*
 * Drives the main window: it builds the services once, keeps the profile list and health it shows,
 * and runs every window command through one shared wrapper. The commands exist from construction
 * but stay disabled until InitializeAsync has made the coordinator, and a shared busy flag keeps
 * them to one job at a time. After each job, the health shown is copied from the coordinator's
 * latest snapshot, and errors go to the log and a message box instead of escaping the command.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Transport;

namespace Launcher.App.ViewModels
{
    /// <summary>
    /// What MainWindow binds: the project, the installation's health and the window's commands.
    /// </summary>
    public sealed class MainViewModel : ObservableObject
    {
        private LauncherPaths? _paths;
        private AppLog? _log;
        private ILauncherCoordinator? _coordinator;
        private ISelfUpdateService? _selfUpdate;
        private LauncherSettings? _selectedProfile;
        private InstallationHealth? _health;
        private bool _busy;

        public MainViewModel()
        {
            // Play joins the configured server with default performance settings, so no -Xmx
            // argument is passed.
            PlayCommand = Command(coordinator => coordinator.StartPackAsync(true, new GamePerformanceSettings()));
            // The start runs only after the update returned; a failed update throws into the
            // wrapper, and the game is not started.
            UpdateAndPlayCommand = Command(async coordinator =>
            {
                await coordinator.UpdateAsync();
                await coordinator.StartPackAsync(true, new GamePerformanceSettings());
            });
            RepairCommand = Command(coordinator => coordinator.RepairAsync());
            OpenIsoCommand = Command(_ =>
            {
                // _paths is set whenever this runs, because the command stays disabled until the
                // coordinator, made after the paths, exists.
                Process.Start(new ProcessStartInfo(_paths!.Profile) { UseShellExecute = true })?.Dispose();
                return Task.CompletedTask;
            });
        }

        /// <summary>The one project of the embedded settings.</summary>
        public ObservableCollection<LauncherSettings> Profiles { get; } = [];

        public LauncherSettings? SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                // ActiveModuleName is derived from SelectedProfile, so its change is raised only
                // when the selection really changed.
                if (SetProperty(ref _selectedProfile, value)) OnPropertyChanged(nameof(ActiveModuleName));
            }
        }

        public string? ActiveModuleName => SelectedProfile?.DisplayName;

        public InstallationHealth? Health
        {
            get => _health;
            private set => SetProperty(ref _health, value);
        }

        public IAsyncRelayCommand PlayCommand { get; }
        public IAsyncRelayCommand UpdateAndPlayCommand { get; }
        public IAsyncRelayCommand RepairCommand { get; }
        public IAsyncRelayCommand OpenIsoCommand { get; }

        /// <summary>
        /// Builds the services from the embedded settings and reads the installation's status;
        /// false when the launcher cannot start.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            try
            {
                // Every step sits inside the try: a failure in settings, folders or the first
                // refresh, such as a replayed channel or an unreachable repository, makes the
                // start return false.
                LauncherSettings settings = SettingsLoader.Load();
                _paths = LauncherPaths.CreateDefault();
                _paths.EnsureCreated();
                // The log goes under the root created just before; when an earlier step fails,
                // _log is still null in the catch, hence the ?.
                _log = new AppLog(Path.Combine(_paths.Root, LauncherCoordinator.LogFileName));
                var repository = new ExplicitFtpsTransport(settings.FtpsHost, settings.FtpsPort, settings.FtpsRoot,
                    settings.ReaderUser, settings.ReaderPassword, settings.ParallelDownloads);
                _coordinator = new LauncherCoordinator(_paths, settings, _log, repository);
                _selfUpdate = new SelfUpdateService(_paths, settings, _log);
                Profiles.Add(settings);
                SelectedProfile = settings;
                Health = (await _coordinator.RefreshAsync()).Health;
                // The commands' can-execute reads _coordinator, which they don't observe, so they
                // are told to recheck now.
                NotifyCommands();
                return true;
            }
            catch (Exception exception)
            {
                _log?.Write("Launcherstart fehlgeschlagen: " + exception);
                MessageBox.Show(exception.Message, "Launcher konnte nicht starten", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Shuts the launcher down once the temporary updater has started. A failure is logged, and
        /// shown only when the user asked for the check.
        /// </summary>
        public async Task CheckForSelfUpdateAsync(bool userInitiated)
        {
            try
            {
                // Nothing happens before InitializeAsync has set the service; Shutdown runs only
                // when TryStartUpdateAsync reports true.
                if (_selfUpdate is not null && await _selfUpdate.TryStartUpdateAsync()) Application.Current.Shutdown();
            }
            catch (Exception exception)
            {
                _log?.Write("Launcher-Update fehlgeschlagen: " + exception);
                if (userInitiated) MessageBox.Show(exception.Message, "Launcher-Update", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// One job at a time: every command is off while it runs, an error is logged and shown,
        /// and the health shown is the coordinator's latest afterwards.
        /// </summary>
        private IAsyncRelayCommand Command(Func<ILauncherCoordinator, Task> job) =>
            new AsyncRelayCommand(async () =>
            {
                // One flag for all four commands, so while any job runs, every command reports it
                // cannot execute.
                _busy = true;
                NotifyCommands();
                try
                {
                    await job(_coordinator!);
                }
                catch (Exception exception)
                {
                    _log?.Write("Aktion fehlgeschlagen: " + exception);
                    MessageBox.Show(exception.Message, "Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // In finally, so a job that throws still leaves the health of the last
                    // snapshot that succeeded, which may predate the job.
                    Health = _coordinator!.Current.Health;
                    _busy = false;
                    NotifyCommands();
                }
            }, () => !_busy && _coordinator is not null);

        private void NotifyCommands()
        {
            foreach (var command in new[] { PlayCommand, UpdateAndPlayCommand, RepairCommand, OpenIsoCommand })
                command.NotifyCanExecuteChanged();
        }
    }
}
