/*
 * Turns a finished update check into the dialog's state. It builds display rows from the checked
 * releases, keeps the newest eligible release as the download target, and drives download, install
 * and close through commands. The alpha and beta visibility switches are read from user settings
 * and written back to them. Changing any of the three switches rebuilds the rows and the download
 * target through RefreshReleaseList. DownloadAndInstallAsync shares the IsDownloading flag and the
 * cancellation source with the cancel and close commands, and the window checks the same flag.
 * Each row and change item computes its labels once and opens detail links through a callback
 * passed down from the view model.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Controls;
using ValsaNia.Features.ApplicationUpdates.Services;
using ValsaNia.Utilities;
using ValsaNia.Contracts.Features.Telemetry;

namespace ValsaNia.Features.ApplicationUpdates.UI
{
    /// <summary>
    /// Built once per dialog from one UpdateCheckResult, so every later list rebuild filters that
    /// same release array.
    /// </summary>
    internal class ApplicationUpdateDialogViewModel : BaseViewModel
    {
        private readonly IUserSettings _userSettings;
        private readonly IVersionManagementService _versionManagementService;
        private readonly IExternalUrlService _externalUrlService;
        private readonly IUpdateInstallerService _updateInstallerService;
        private readonly ICommandService _commandService;
        private readonly IUsageTelemetry _usageTelemetry;
        private readonly string _currentVersionRaw;
        /// <summary>
        /// Null releases from the check become an empty array, so the filtering never sees null.
        /// </summary>
        private readonly ReleaseJsonModel[] _allReleases;

        private bool _showAlphaReleases;
        private bool _showBetaReleases;
        /// <summary>
        /// Unlike the alpha and beta switches, this one is not loaded from settings; it starts
        /// false for each new view model.
        /// </summary>
        private bool _showInstalledReleases;
        private string? _latestVersionDisplay;
        /// <summary>
        /// URL of the newest eligible release, or empty when there is none; DownloadAndInstallAsync
        /// returns immediately when it is empty.
        /// </summary>
        private string _latestDownloadUrl = string.Empty;
        private bool _hasDownloadableUpdate;
        private string _downloadStatusText = string.Empty;
        private string? _errorMessage;
        private bool _isDownloading;
        private double _downloadProgressPercent;
        /// <summary>
        /// Exists only while a download runs. It is created at the start of DownloadAndInstallAsync
        /// and disposed and nulled in its finally block, so cancelling outside a download does
        /// nothing.
        /// </summary>
        private CancellationTokenSource? _downloadCts;

        public ApplicationUpdateDialogViewModel(
            IVersionManagementService versionManagementService,
            IUserSettings userSettings,
            IExternalUrlService externalUrlService,
            IUpdateInstallerService updateInstallerService,
            ICommandService commandService,
            IUsageTelemetry usageTelemetry,
            UpdateCheckResult checkResult,
            bool openedAutomatically = false)
        {
            _versionManagementService = versionManagementService;
            _userSettings = userSettings;
            _externalUrlService = externalUrlService;
            _updateInstallerService = updateInstallerService;
            _commandService = commandService;
            _usageTelemetry = usageTelemetry;
            _allReleases = checkResult.AllReleases ?? Array.Empty<ReleaseJsonModel>();
            _currentVersionRaw = versionManagementService.GetCurrentVersion();
            CurrentVersionDisplay = versionManagementService.GetDisplayVersion(null);

            // Only the exact string "True" turns a switch on; a missing or differently cased value
            // leaves it off.
            _showAlphaReleases = _userSettings.GetValue("NotifyAlphaReleaseUpdateAvailable") == "True";
            _showBetaReleases = _userSettings.GetValue("NotifyBetaReleaseUpdateAvailable") == "True";

            Releases = new ObservableCollection<ReleaseListItemViewModel>();

            // Enabled only while a newer eligible release exists and no download is running.
            DownloadCommand = new AsyncRelayCommand(
                DownloadAndInstallAsync,
                () => HasDownloadableUpdate && !IsDownloading);

            // Cancelling only signals the token; the status reset and cleanup happen in
            // DownloadAndInstallAsync's catch and finally blocks.
            CancelDownloadCommand = new RelayCommand(
                _ => _downloadCts?.Cancel(),
                _ => IsDownloading);

            // The window handles CloseRequested by calling Close. The command is disabled during a
            // download, matching the window's Closing guard.
            CloseCommand = new RelayCommand(
                _ => CloseRequested?.Invoke(),
                _ => !IsDownloading);

            // A failed check still builds the list from whatever releases it carries, possibly
            // none, and the error is shown alongside.
            if (!checkResult.IsSuccess)
            {
                ErrorMessage = checkResult.ErrorMessage;
            }

            // Must run after the releases, the current version and both switches are assigned,
            // since it reads all of them.
            RefreshReleaseList();
            // The same event category tells an automatic startup showing apart from a user opening
            // the dialog.
            _usageTelemetry.Track("application-updates", openedAutomatically ? "notification-shown" : "opened", source: openedAutomatically ? "Startup" : "UserInterface");
        }

        public string CurrentVersionDisplay { get; }

        public string? LatestVersionDisplay
        {
            get => _latestVersionDisplay;
            private set => SetField(ref _latestVersionDisplay, value);
        }

        public string? ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                // HasError is computed, so it gets its own change notification, sent only when
                // ErrorMessage really changes.
                if (SetField(ref _errorMessage, value))
                {
                    OnPropertyChanged(nameof(HasError));
                }
            }
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        /// <summary>
        /// Computed from the collection; RefreshReleaseList raises its change notification after
        /// each rebuild.
        /// </summary>
        public bool HasReleases => Releases.Count > 0;

        public bool HasDownloadableUpdate
        {
            get => _hasDownloadableUpdate;
            private set => SetField(ref _hasDownloadableUpdate, value);
        }

        public ObservableCollection<ReleaseListItemViewModel> Releases { get; }

        public bool IsDownloading
        {
            get => _isDownloading;
            private set
            {
                if (SetField(ref _isDownloading, value))
                {
                    // Makes WPF re-query the CanExecute predicates of all three commands as soon
                    // as the download state flips.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public double DownloadProgressPercent
        {
            get => _downloadProgressPercent;
            private set => SetField(ref _downloadProgressPercent, value);
        }

        public string DownloadStatusText
        {
            get => _downloadStatusText;
            private set => SetField(ref _downloadStatusText, value);
        }

        public bool ShowAlphaReleases
        {
            get => _showAlphaReleases;
            set
            {
                // Setting the same value again does nothing because SetField reports no change.
                // Otherwise the choice is saved at once as "True" or "False", the strings the
                // constructor reads, and the list is rebuilt.
                if (SetField(ref _showAlphaReleases, value))
                {
                    _userSettings.SetValue("NotifyAlphaReleaseUpdateAvailable", value ? "True" : "False");
                    RefreshReleaseList();
                }
            }
        }

        public bool ShowBetaReleases
        {
            get => _showBetaReleases;
            set
            {
                // Same pattern as ShowAlphaReleases, for beta releases.
                if (SetField(ref _showBetaReleases, value))
                {
                    _userSettings.SetValue("NotifyBetaReleaseUpdateAvailable", value ? "True" : "False");
                    RefreshReleaseList();
                }
            }
        }

        public bool ShowInstalledReleases
        {
            get => _showInstalledReleases;
            set
            {
                // Only rebuilds the list; this switch is never written to settings.
                if (SetField(ref _showInstalledReleases, value))
                {
                    RefreshReleaseList();
                }
            }
        }

        public ICommand DownloadCommand { get; }
        public ICommand CancelDownloadCommand { get; }
        public ICommand CloseCommand { get; }

        public event Action? CloseRequested;

        /// <summary>
        /// Rebuilds Releases from scratch. First come the eligible releases newer than the current
        /// version, marked not installed. Then, if ShowInstalledReleases is on, come the eligible
        /// ones not newer, marked installed. The first newer release is taken as the latest, so the
        /// order ReleaseFilter returns decides which one is downloaded.
        /// </summary>
        private void RefreshReleaseList()
        {
            // Every row and change item shares this callback, so all detail links open with the
            // same "update_release_details" tag.
            void OpenReleaseDetailsUrl(string url)
            {
                _externalUrlService.OpenUrl(url, "update_release_details");
            }

            // Clearing first keeps repeated toggles from duplicating rows.
            Releases.Clear();

            ReleaseJsonModel[] eligibleReleasesNewerThanCurrent = ReleaseFilter.GetEligibleReleasesNewerThan(
                _allReleases, _currentVersionRaw, _showAlphaReleases, _showBetaReleases);
            foreach (ReleaseJsonModel release in eligibleReleasesNewerThanCurrent)
            {
                Releases.Add(new ReleaseListItemViewModel(
                    release,
                    _versionManagementService.GetDisplayVersion(release.Version),
                    false,
                    false,
                    OpenReleaseDetailsUrl));
            }

            if (_showInstalledReleases)
            {
                var eligibleReleasesNotNewerThanCurrent = ReleaseFilter.GetEligibleReleasesNotNewerThan(
                    _allReleases, _currentVersionRaw, _showAlphaReleases, _showBetaReleases);
                foreach (ReleaseJsonModel release in eligibleReleasesNotNewerThanCurrent)
                {
                    // A row is current when neither version is newer than the other. For example,
                    // current 2.1.0 and release 2.1.0 make both checks false, so the row is marked
                    // current.
                    bool isCurrent = !VersionComparer.IsNewerVersion(_currentVersionRaw, release.Version)
                        && !VersionComparer.IsNewerVersion(release.Version, _currentVersionRaw);
                    Releases.Add(new ReleaseListItemViewModel(
                        release,
                        _versionManagementService.GetDisplayVersion(release.Version),
                        true,
                        isCurrent,
                        OpenReleaseDetailsUrl));
                }
            }

            OnPropertyChanged(nameof(HasReleases));

            // Null when no eligible release is newer, which takes the else branch below.
            var latestRelease = eligibleReleasesNewerThanCurrent.FirstOrDefault();
            if (latestRelease != null)
            {
                LatestVersionDisplay = _versionManagementService.GetDisplayVersion(latestRelease.Version);
                _latestDownloadUrl = latestRelease.DownloadUrl;
                HasDownloadableUpdate = true;
            }
            else
            {
                // Clearing the target disables DownloadCommand and makes DownloadAndInstallAsync
                // return early.
                LatestVersionDisplay = null;
                _latestDownloadUrl = string.Empty;
                HasDownloadableUpdate = false;
            }
        }

        /// <summary>
        /// Downloads the installer for the stored URL with progress and cancellation, starts it,
        /// and then runs a fixed command through the command service. Every outcome is reported to
        /// telemetry.
        /// </summary>
        internal async Task DownloadAndInstallAsync()
        {
            if (string.IsNullOrEmpty(_latestDownloadUrl))
                return;

            // State is prepared before IsDownloading turns true, so the cancel command already has
            // a token source when it becomes enabled.
            _downloadCts = new CancellationTokenSource();
            ErrorMessage = null;
            DownloadProgressPercent = 0;
            DownloadStatusText = "Starting download...";
            IsDownloading = true;
            _usageTelemetry.Track("application-updates", "download-clicked", source: "UserInterface");
            // Splits the telemetry labels: an exception after this flag is set counts as an
            // installer failure, one before it as a download failure or cancellation.
            bool downloadCompleted = false;

            try
            {
                // Progress<T> captures the synchronization context at construction, so when it is
                // created on the UI thread the bound properties update on that thread.
                var progress = new Progress<double>(percent =>
                {
                    DownloadProgressPercent = percent;
                    // F0 rounds to a whole number; 42.6 shows as "43%".
                    DownloadStatusText = $"Downloading update... {percent:F0}%";
                });

                string installerPath = await _updateInstallerService.DownloadInstallerAsync(
                    _latestDownloadUrl, progress, _downloadCts.Token);
                downloadCompleted = true;
                _usageTelemetry.Track("application-updates", "download-completed", result: "succeeded");

                DownloadStatusText = "Starting installer...";
                _updateInstallerService.StartInstallerAndTrackForCleanup(installerPath);
                _usageTelemetry.Track("application-updates", "installer-started", result: "succeeded");

                // Runs only after the installer process was started. Any exception here is labeled
                // installer-failed because downloadCompleted is already true.
                await this._commandService.ExecuteCommand("C4BB52B3-4DAE-4347-B661-EBC05A4214B4");
            }
            catch (OperationCanceledException)
            {
                _usageTelemetry.Track(
                    "application-updates",
                    downloadCompleted ? "installer-failed" : "download-canceled",
                    result: "canceled");
                DownloadStatusText = string.Empty;
            }
            catch (Exception ex)
            {
                _usageTelemetry.Track(
                    "application-updates",
                    downloadCompleted ? "installer-failed" : "download-failed",
                    result: "failed");
                // The exception text is shown through ErrorMessage, which also raises HasError.
                ErrorMessage = $"Failed to download update: {ex.Message}";
            }
            finally
            {
                // Runs on every path, re-enabling the commands and releasing the token source;
                // DownloadStatusText is left as it was after a success or failure.
                IsDownloading = false;
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }
    }

    /// <summary>
    /// Read-only display row for one release. All labels are computed in the constructor, so a
    /// change of data needs a new row, which RefreshReleaseList provides by rebuilding.
    /// </summary>
    public class ReleaseListItemViewModel
    {
        public ReleaseListItemViewModel(ReleaseJsonModel release, string displayVersion, bool isInstalled, bool isCurrent, Action<string> openUrl)
        {
            DisplayVersion = displayVersion;
            ReleaseDateDisplay = FormatDate(release.ReleaseDate);
            ReleaseTypeLabel = DetermineReleaseTypeLabel(release.Version);
            // A release without a change list gets an empty array, so HasChanges is false rather
            // than Changes being null.
            Changes = release.Changes?.Select(c => new ReleaseChangeItemViewModel(c, openUrl)).ToArray() ?? Array.Empty<ReleaseChangeItemViewModel>();
            HasChanges = Changes.Length > 0;
            IsInstalled = isInstalled;
            IsCurrent = isCurrent;
            ReleaseDetailsUrl = release.ReleaseDetailsUrl;
            HasReleaseDetailsUrl = !string.IsNullOrWhiteSpace(ReleaseDetailsUrl);
            // The null-forgiving URL is used only when the CanExecute predicate found it
            // non-blank.
            OpenReleaseDetailsCommand = new RelayCommand(
                _ => openUrl(ReleaseDetailsUrl!),
                _ => HasReleaseDetailsUrl);
        }

        public string DisplayVersion { get; }
        public string ReleaseDateDisplay { get; }
        public string ReleaseTypeLabel { get; }
        public ReleaseChangeItemViewModel[] Changes { get; }
        public bool HasChanges { get; }
        public bool IsInstalled { get; }
        public bool IsCurrent { get; }
        public string? ReleaseDetailsUrl { get; }
        public bool HasReleaseDetailsUrl { get; }
        public ICommand OpenReleaseDetailsCommand { get; }

        /// <summary>
        /// A case-insensitive substring match that checks alpha first, so a version containing both
        /// words is labeled Alpha; anything else is Stable.
        /// </summary>
        private static string DetermineReleaseTypeLabel(string version)
        {
            string v = version.ToLower();
            if (v.Contains("alpha")) return "Alpha";
            if (v.Contains("beta")) return "Beta";
            return "Stable";
        }

        /// <summary>
        /// Parses and formats with the current culture as month name, day and four-digit year; a
        /// string that cannot be parsed is shown unchanged.
        /// </summary>
        private static string FormatDate(string rawDate)
        {
            if (DateTime.TryParse(rawDate, out DateTime date))
            {
                return date.ToString("MMMM d, yyyy");
            }
            return rawDate;
        }
    }

    /// <summary>
    /// Read-only display item for one change line, with its link opened through the release view
    /// model's shared callback.
    /// </summary>
    public class ReleaseChangeItemViewModel
    {
        public ReleaseChangeItemViewModel(ReleaseChangeJsonModel change, Action<string> openUrl)
        {
            Text = change.Text;
            TypeLabel = FormatTypeLabel(change.Type);
            ChangeDetailsUrl = change.ChangeDetailsUrl;
            HasChangeDetailsUrl = !string.IsNullOrWhiteSpace(ChangeDetailsUrl);
            OpenChangeDetailsCommand = new RelayCommand(
                _ => openUrl(ChangeDetailsUrl!),
                _ => HasChangeDetailsUrl);
        }

        public string Text { get; }
        public string TypeLabel { get; }
        public string? ChangeDetailsUrl { get; }
        public bool HasChangeDetailsUrl { get; }
        public ICommand OpenChangeDetailsCommand { get; }

        /// <summary>
        /// Known types map to fixed labels whatever their case. Other types only get their first
        /// letter upper-cased: "security" becomes "Security" and "DEPRECATED" stays unchanged. An
        /// empty type becomes "Change".
        /// </summary>
        private static string FormatTypeLabel(string type)
        {
            return type.ToLower() switch
            {
                "new" => "New",
                "improved" => "Improved",
                "fixed" => "Fixed",
                _ => type.Length > 0 ? char.ToUpper(type[0]) + type.Substring(1) : "Change"
            };
        }
    }
}
