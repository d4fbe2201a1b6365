using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using HuggingFaceDownloader.History;
using HuggingFaceDownloader.History.Models;
using HuggingFaceDownloader.Infrastructure;
using HuggingFaceDownloader.Models;
using HuggingFaceDownloader.Services;
using HuggingFaceDownloader.Localization;

namespace HuggingFaceDownloader.ViewModels;

public partial class MainViewModel : NotifyPropertyChanged, IDisposable
{
    #region Fields

    private readonly HuggingFaceApiClient _api;
    private readonly DownloadService _downloadService;
    private readonly AppSettings _settings;

    private string _repositoryUrl = "";
    private string _statusMessage = "";
    private string _statusMessageColor = "#999999";
    private string _successMessage = "";
    private string _destinationFolder = "";

    // True when StatusMessage holds the "Found N files" headline.
    // Cleared on any external StatusMessage mutation so the headline can't go stale after load/cancel/clear.
    private bool _statusShowsFoundCount;
    // Set by ShowFoundCount so its own StatusMessage write doesn't clear the flag it is about to set.
    private bool _suppressStatusFlagReset;
    private bool _isStatusWarning;
    private bool _isStatusError;

    private List<FileItemViewModel> _files = new();
    private List<FileItemViewModel> _filteredFiles = new();
    private string _searchText = "";
    private string _selectedFilter = "All";

    // Items are added and removed on the UI thread only; worker-thread callbacks marshal through
    // the dispatcher before touching this collection.
    public ObservableCollection<ActiveDownloadViewModel> ActiveDownloads { get; } = new();
    private bool _isLoading;
    private bool _isDownloading;
    private bool _hasSuccessMessage;

    private double _overallProgress;
    private long _overallDownloaded;
    private long _overallTotal;
    private string _overallSpeedText = "";
    private string _overallEtaText = "";
    private bool _isPaused;

    // Accumulated bytes of files that already completed (progress remains monotonic)
    private long _completedBytesForProgress;
    // Download start time, used for the duration in the completion summary.
    private DateTime _downloadStartTime;
    private int _failedCount;
    // Total enqueued items across the run - denominator for the completion tally.
    private int _enqueuedCount;
    // Paths that completed during this run.
    private readonly ConcurrentDictionary<string, byte> _completedPaths = new();

    private string _owner = "";
    private string _repo = "";
    private string _revision = "main";
    private string _repoType = "models";

    private int _queueCount;
    private readonly DispatcherTimer _uiTimer;
    // How long an error banner stays before auto-clearing.
    private readonly DispatcherTimer _statusDismissTimer = new()
    {
        Interval = TimeSpan.FromSeconds(6),
    };
    // Generation of the most recent armed banner, bumped by ArmErrorDismiss.
    private int _activeGeneration;
    // Generation locked into the currently-armed auto-dismiss timer. 0 = timer is not armed.
    private int _dismissTarget;
    // Cancellation source for the in-flight repo load. Set in LoadRepositoryAsync, null after it
    // finishes; cancelled by a new load, ClearUrlCommand and Dispose.
    private CancellationTokenSource? _loadCts;
    // Monotonic per-run id so a cancelled (or superseded) load can't clobber a newer one's UI
    // state from its finally/catch blocks.
    private int _loadGeneration;
    #endregion

    #region Settings access

    // Mirrors the download service's queue in order; rebuilt by RefreshQueueItems.
    public ObservableCollection<DownloadItem> QueueItems { get; } = new();

    /// <summary>
    /// Applies the UI language at runtime: persists to settings and switches the localization
    /// dictionary - the whole UI retranslates without restarting.
    /// </summary>
    public void SetLanguage(string lang)
    {
        _settings.Language = lang;           // persists to settings
        SettingsService.Save(_settings);
        LocalizationService.Instance.SetLanguage(lang);
    }

    #endregion

    /// <summary>
    /// Constructor - registers DownloadService events, commands and the UI timer.
    /// </summary>
    public MainViewModel()
    {
        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _uiTimer.Tick += OnUiTick;
        _uiTimer.Start();

        // The auto-dismiss tick clears only the banner it was armed for, and it also resets the
        // warning and error flags.
        _statusDismissTimer.Tick += (_, _) =>
        {
            // Only the banner the timer was armed for gets cleared; a newer ArmErrorDismiss
            // advances _activeGeneration and suppresses us. 0 means the timer is not armed.
            if (_dismissTarget == 0 || _activeGeneration != _dismissTarget) return;
            _statusDismissTimer.Stop();
            _dismissTarget = 0;
            StatusMessage = "";
            IsStatusError = false;
            IsStatusWarning = false;
        };

        _settings = SettingsService.Load();
        LogService.LoggingEnabled = _settings.EnableLogging;
        IoThrottle.Instance.Configure(_settings.IoThrottleEnabled, _settings.DiskBusyTargetPercent, _settings.MaxWriteRateMBps);
        _api = new HuggingFaceApiClient();
        _api.WarmupAsync();
        _downloadService = new DownloadService(_api, _settings.MaxConcurrentDownloads);
        DestinationFolder = _settings.LastDestinationFolder;

        LoadRepositoryCommand = new RelayCommand(async _ => await LoadRepositoryAsync(), _ => !IsLoading);
        BrowseFolderCommand = new RelayCommand(_ => BrowseFolder());
        BrowseGgufCommand = new RelayCommand(_ => OpenBrowserGguf());
        ClearUrlCommand = new RelayCommand(_ =>
        {
            CancelRepositoryLoad();
            RepositoryUrl = "";
            Files = [];
            _owner = "";
            _repo = "";
            _revision = "main";
            StatusMessage = "";
            StatusMessageColor = "#999999";
            OnPropertyChanged(nameof(RepoDisplay));
            OnPropertyChanged(nameof(RevisionDisplay));
        });
        DownloadCommand = new RelayCommand(async _ => await StartDownloadAsync(), _ => CanStartDownload);
        CancelCommand = new RelayCommand(_ => CancelDownload(), _ => IsDownloading);
        PauseResumeCommand = new RelayCommand(_ => TogglePauseResume(), _ => IsDownloading);
        SelectAllCommand = new RelayCommand(_ => SetAllFiles(true), _ => Files.Count > 0);
        DeselectAllCommand = new RelayCommand(_ => SetAllFiles(false), _ => Files.Count > 0);
        OpenFolderCommand = new RelayCommand(_ => OpenFolder(), _ => !string.IsNullOrEmpty(DestinationFolder));
        PauseItemCommand = new RelayCommand(item => TogglePauseItem((ActiveDownloadViewModel)item!));
        CancelItemCommand = new RelayCommand(item => CancelItem((ActiveDownloadViewModel)item!));
        ShowQueueCommand = new RelayCommand(_ => ShowQueueWindow(), _ => HasQueue);
        ShowHistoryCommand = new RelayCommand(_ => ShowHistoryWindow());

        _downloadService.ItemProgressChanged += OnItemProgress;
        _downloadService.ItemCompleted += OnItemCompleted;
        _downloadService.ItemError += OnItemError;
        _downloadService.AllCompleted += OnAllCompleted;
        _downloadService.DownloadCancelled += OnDownloadCancelled;
        _downloadService.QueueChanged += OnQueueChanged;
        _downloadService.ActiveDownloadsChanged += OnActiveDownloadsChanged;

        // Language switch at runtime: re-raise the localized computed properties when the
        // dictionary changes.
        LocalizationService.Instance.PropertyChanged += (_, e) =>
        {
            // The localization service raises "Item[]" when the dictionary is swapped. Other
            // property changes are ignored.
            if (e.PropertyName != "Item[]") return;
            OnPropertyChanged(nameof(PauseResumeText));
            OnPropertyChanged(nameof(TotalPendingLabel));   // "Total:" label
            OnPropertyChanged(nameof(OverallDownloadedFormatted));   // "Downloaded:" label
        };

        InitAuth();
    }

    #region Disposal

    /// <summary>
    /// Releases VM-owned resources: stops the UI timer and auto-dismiss timer, cancels the repo load,
    /// and disposes the download service, auth service and API client.
    /// </summary>
    public void Dispose()
    {
        // Makes Dispose idempotent; the timers and services are torn down only once.
        if (_disposed) return;
        _disposed = true;
        _uiTimer.Stop();
        _statusDismissTimer.Stop();
        CancelRepositoryLoad();
        _downloadService.Dispose();

        // Copied to locals so the background task keeps hold of them after Dispose returns.
        var api = _api;
        var auth = _authService;
        // The wait and the disposal run off the UI thread, so closing never blocks for up to 3
        // seconds. Each step swallows its own failure, so the next one still runs.
        _ = Task.Run(async () =>
        {
            try
            {
                await _downloadService.WaitForActiveDownloadsAsync(TimeSpan.FromSeconds(3));
            }
            catch { }

            try { auth?.Dispose(); }
            catch { }

            try { api.Dispose(); }
            catch { }
        });
        GC.SuppressFinalize(this);
    }

    #endregion

    #region Properties

    public string RepositoryUrl { get => _repositoryUrl; set => SetProperty(ref _repositoryUrl, value); }
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            // External writes clear the Found-count flag; ShowFoundCount suppresses the reset
            // around its own write so the flag survives.
            if (!_suppressStatusFlagReset) _statusShowsFoundCount = false;
            SetProperty(ref _statusMessage, value);
        }
    }
    public string StatusMessageColor { get => _statusMessageColor; set => SetProperty(ref _statusMessageColor, value); }
    public bool IsStatusWarning { get => _isStatusWarning; set => SetProperty(ref _isStatusWarning, value); }
    public bool IsStatusError { get => _isStatusError; set => SetProperty(ref _isStatusError, value); }
    public bool IsLoading { get => _isLoading; set { SetProperty(ref _isLoading, value); OnPropertyChanged(nameof(CanStartDownload)); } }
    public bool IsDownloading { get => _isDownloading; set { SetProperty(ref _isDownloading, value); OnPropertyChanged(nameof(CanStartDownload)); } }
    public string SuccessMessage { get => _successMessage; set
    {
        if (_successMessage == value) return;
        _successMessage = value;
        _hasSuccessMessage = !string.IsNullOrEmpty(value);
        OnPropertyChanged(nameof(SuccessMessage));
        OnPropertyChanged(nameof(HasSuccessMessage));
    } }
    public bool HasSuccessMessage => _hasSuccessMessage;
    /// <summary>
    /// Every change is saved to settings at once, including the assignment made during
    /// construction.
    /// </summary>
    public string DestinationFolder { get => _destinationFolder; set { SetProperty(ref _destinationFolder, value); _settings.LastDestinationFolder = value; SettingsService.Save(_settings); OnPropertyChanged(nameof(CanStartDownload)); } }
    public IReadOnlyList<int> ConcurrencyOptions { get; } = [1, 2, 3];

    /// <summary>
    /// A new file list resets the filter to "All", because the old type may not exist in the new
    /// repository.
    /// </summary>
    public List<FileItemViewModel> Files { get => _files; set { SetProperty(ref _files, value); _selectedFilter = "All"; OnPropertyChanged(nameof(SelectedFilter)); OnPropertyChanged(nameof(Filters)); OnPropertyChanged(nameof(SelectedCount)); OnPropertyChanged(nameof(SelectedSize)); ApplyFilter(); } }

    public List<FileItemViewModel> FilteredFiles { get => _filteredFiles; set => SetProperty(ref _filteredFiles, value); }

    public string SearchText { get => _searchText; set { SetProperty(ref _searchText, value); ApplyFilter(); } }

    public string SelectedFilter { get => _selectedFilter; set { SetProperty(ref _selectedFilter, value); ApplyFilter(); } }

    public double OverallProgress { get => _overallProgress; set => SetProperty(ref _overallProgress, value); }
    public long OverallDownloaded { get => _overallDownloaded; set { SetProperty(ref _overallDownloaded, value); OnPropertyChanged(nameof(OverallDownloadedFormatted)); } }
    public string OverallDownloadedFormatted => LocalizationService.Instance.Format("VM.TotalDownloaded", Formatters.FormatSize(OverallDownloaded));
    public long OverallTotal { get => _overallTotal; set => SetProperty(ref _overallTotal, value); }
    public string OverallSpeedText { get => _overallSpeedText; set => SetProperty(ref _overallSpeedText, value); }
    public string OverallEtaText { get => _overallEtaText; set => SetProperty(ref _overallEtaText, value); }
    public bool IsPaused { get => _isPaused; set => SetProperty(ref _isPaused, value); }
    public string PauseResumeText => IsPaused ? LocalizationService.Instance["VM.Resume"] : LocalizationService.Instance["VM.Pause"];

    public int QueueCount { get => _queueCount; set => SetProperty(ref _queueCount, value); }
    public bool HasQueue => QueueCount > 0;
    public string TotalPendingLabel => LocalizationService.Instance["VM.TotalSizeLabel"];
    public string TotalPendingSize
    {
        get
        {
            long activeRemaining = 0;
            foreach (var a in ActiveDownloads)
                activeRemaining += a.Item.TotalSize;
            long queuedBytes = _downloadService.QueueTotalSize;
            long total = activeRemaining + queuedBytes;
            return total > 0 ? Formatters.FormatSize(total) : "";
        }
    }

    public int MaxConcurrentDownloads
    {
        get => _settings.MaxConcurrentDownloads;
        set
        {
            // Clamped to 1–3, matching ConcurrencyOptions, before it is saved and applied.
            value = Math.Clamp(value, 1, 3);
            _settings.MaxConcurrentDownloads = value;
            SettingsService.Save(_settings);
            _downloadService.SetMaxConcurrent(value);
            OnPropertyChanged();
        }
    }

    public int SelectedCount => FilteredFiles.Count(f => f.IsSelected);
    public string SelectedSize => Formatters.FormatSize(FilteredFiles.Where(f => f.IsSelected).Sum(f => f.Size));

    public bool CanStartDownload => !IsLoading && FilteredFiles.Any(f => f.IsSelected) && !string.IsNullOrEmpty(DestinationFolder);

    #endregion

    #region Filters + repo display

    /// <summary>
    /// Builds the filter dropdown list from the file types in the loaded repository.
    /// Sorted alphabetically, with "All" pinned first.
    /// </summary>
    public List<string> Filters
    {
        get
        {
            // "All" is pinned first. "—" is excluded as a file type before the distinct types are
            // sorted.
            if (Files.Count == 0)
                return ["All"];
            var distinct = Files
                .Select(f => f.FileType)
                .Where(t => t != "—")
                .Distinct()
                .OrderBy(t => t)
                .ToList();
            return ["All", .. distinct];
        }
    }

    // "owner / repo", or empty when no repo is loaded.
    public string RepoDisplay => string.IsNullOrEmpty(_owner) ? "" : $"{_owner} / {_repo}";
    public string RevisionDisplay => string.IsNullOrEmpty(_revision) ? "" : $"Branch: {_revision}";

    #endregion

    #region Commands
    public ICommand LoadRepositoryCommand { get; }
    public ICommand BrowseGgufCommand { get; }
    public ICommand ClearUrlCommand { get; }
    public ICommand BrowseFolderCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand PauseResumeCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand DeselectAllCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand PauseItemCommand { get; }
    public ICommand CancelItemCommand { get; }
    public ICommand ShowQueueCommand { get; }
    public ICommand ShowHistoryCommand { get; }
    #endregion

    #region Status + load

    /// <summary>Sets the status message + IsStatusError and arms the auto-dismiss timer.</summary>
    private void ReportError(string message)
    {
        StatusMessage = message;
        IsStatusError = true;
        ArmErrorDismiss();
    }

    /// <summary>
    /// Arms the auto-dismiss timer for a new generation, so a banner from an earlier arm can't
    /// be cleared by a stale tick.
    /// </summary>
    private void ArmErrorDismiss()
    {
        // Each arm stamps a fresh generation. Stop followed by Start restarts the full 6-second
        // interval for the newest banner.
        _dismissTarget = ++_activeGeneration;
        _statusDismissTimer.Stop();
        _statusDismissTimer.Start();
    }

    /// <summary>
    /// Disarms the auto-dismiss timer without bumping _activeGeneration.
    /// </summary>
    private void CancelErrorDismiss()
    {
        // Leaves _activeGeneration unchanged. A tick that arrives after this sees _dismissTarget 0
        // and does nothing.
        _dismissTarget = 0;
        _statusDismissTimer.Stop();
    }

    /// <summary>
    /// Cancels the in-flight repo load (if any). Safe to call when nothing is loading - no-op.
    /// </summary>
    private void CancelRepositoryLoad()
    {
        try { _loadCts?.Cancel(); }
        catch { /* ignore */ }
    }

    private async Task LoadRepositoryAsync()
    {
        var parsed = UrlParser.Parse(RepositoryUrl);
        if (parsed == null)
        {
            StatusMessage = LocalizationService.Instance["Status.ChooseRepo"];
            IsStatusError = false;
            IsStatusWarning = true;
            ArmErrorDismiss();           // auto-clears after 6s so a stale banner never lingers
            return;
        }

        // Cancel any previous in-flight load before kicking off this one - user can otherwise
        // queue several slow GetFullRepoTreeAsync calls. The generation counter stamps this
        // run so its catch/finally can no-op when superseded.
        CancelRepositoryLoad();
        // This run's generation is taken after the previous load is cancelled, so the older load's
        // catch and finally see a mismatch and leave the UI alone.
        int generation = ++_loadGeneration;
        var loadCts = new CancellationTokenSource();
        _loadCts = loadCts;

        IsLoading = true;
        IsStatusError = false;
        CancelErrorDismiss();
        StatusMessage = LocalizationService.Instance["Status.LoadingFiles"];
        StatusMessageColor = "#9B82E0";
        Files = [];
        _owner = parsed.Owner;
        _repo = parsed.Repository;
        _revision = parsed.Revision;
        _repoType = parsed.RepoType;
        OnPropertyChanged(nameof(RepoDisplay));
        OnPropertyChanged(nameof(RevisionDisplay));
        LogService.Info($"Loading repo: {_owner}/{_repo} revision={_revision}");

        try
        {
            var files = (await _api.GetFullRepoTreeAsync(_owner, _repo, _revision, parsed.Path, parsed.RepoType, loadCts.Token))
                .Where(f => f.Type == "file")
                .Select(f => new FileItemViewModel
                {
                    FileName = Path.GetFileName(f.Path),
                    FilePath = f.Path,
                    Size = f.Lfs?.Size > 0 ? f.Lfs.Size : f.Size,
                    FileType = Formatters.GetFileType(f.Path),
                    Oid = f.Oid,
                    VerificationOid = GetVerificationOid(f),
                    IsSelected = false
                })
                .OrderBy(f => f.FilePath)
                .ToList();

            foreach (var file in files)
                file.SetSelectionCallback(() =>
                {
                    OnPropertyChanged(nameof(SelectedCount));
                    OnPropertyChanged(nameof(SelectedSize));
                    OnPropertyChanged(nameof(CanStartDownload));
                });

            Files = files;
            CancelErrorDismiss();
            ShowFoundCount(files.Count);
            StatusMessageColor = "#9B82E0";
            IsStatusError = false;
            // Any revision other than "main" leaves the found-count line in warning style.
            IsStatusWarning = _revision != "main";   // non-main revision -> warn
            OnPropertyChanged(nameof(RepoDisplay));
            OnPropertyChanged(nameof(RevisionDisplay));
        }
        catch (OperationCanceledException)
        {
            // User cancelled or URL changed mid-load - silent reset; a superseded load stays silent.
            if (generation == _loadGeneration)
            {
                StatusMessage = LocalizationService.Instance["Status.Cancelled"];
                IsStatusError = false;
                IsStatusWarning = false;
            }
        }
        catch (AccessDeniedException ex)
        {
            ReportError(ex.Message);
            LogService.Error("Access denied", ex);
        }
        catch (RepoNotFoundException ex)
        {
            ReportError(ex.Message);
            LogService.Error("Repo not found", ex);
        }
        catch (RateLimitException ex)
        {
            ReportError(ex.Message);
            LogService.Error("Rate limited", ex);
        }
        catch (Exception ex)
        {
            ReportError(LocalizationService.Instance.Format("Error.Prefix", ex.Message));
            LogService.Error("Failed to load repo", ex);
        }
        finally
        {
            // Only the current generation clears IsLoading and _loadCts. A superseded run leaves
            // both to the newer load, but always disposes its own token source.
            if (generation == _loadGeneration)
            {
                IsLoading = false;
                if (ReferenceEquals(_loadCts, loadCts)) _loadCts = null;
            }
            loadCts.Dispose();
        }
    }
    #endregion

    #region Folder + start

    private void BrowseFolder()
    {
        var dialog = new OpenFolderDialog { Title = LocalizationService.Instance["Dialog.ChooseFolder"],
            InitialDirectory = string.IsNullOrEmpty(DestinationFolder) ? null : DestinationFolder };
        if (dialog.ShowDialog() == true) DestinationFolder = dialog.FolderName;
    }

    private static void OpenBrowserGguf()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://huggingface.co/models?sort=trending",
                UseShellExecute = true,
            });
        }
        catch { /* silent - restricted shells may fail */ }
    }

    private async Task StartDownloadAsync()
    {
        var selected = Files.Where(f => f.IsSelected).ToList();
        if (!selected.Any()) { ReportError(LocalizationService.Instance["Error.SelectOne"]); return; }
        if (string.IsNullOrEmpty(DestinationFolder) || !Directory.Exists(DestinationFolder)) { ReportError(LocalizationService.Instance["Error.NoFolder"]); return; }

        long totalNeeded = selected.Sum(f => f.Size);
        var drive = new DriveInfo(Path.GetPathRoot(DestinationFolder)!);
        // Compares free space against the whole selection, including files that Enqueue may later
        // drop as duplicates.
        if (drive.AvailableFreeSpace < totalNeeded) { ReportError(LocalizationService.Instance.Format("Error.DiskSpace", Formatters.FormatSize(totalNeeded), Formatters.FormatSize(drive.AvailableFreeSpace))); return; }

        var rootFolder = Path.GetFullPath(DestinationFolder);

        // Repo-subfolder layout: downloads land in DestinationFolder/owner/path/to/file,
        // keeping the folder structure of the repo.
        var items = new List<DownloadItem>();
        foreach (var f in selected)
        {
            // The owner is inserted under the destination. GetFullPath resolves ".." in repo paths
            // before the containment check; one failing path aborts the whole batch.
            var destinationPath = Path.GetFullPath(Path.Combine(DestinationFolder, _owner, f.FilePath));
            if (!IsInsideFolder(destinationPath, rootFolder))
            {
                ReportError(LocalizationService.Instance.Format("Error.PathOutside", f.FilePath));
                return;
            }

            items.Add(new DownloadItem
            {
                FileName = f.FileName,
                FilePath = f.FilePath,
                DestinationPath = destinationPath,
                RootFolder = rootFolder,
                DownloadUrl = _api.GetDownloadUrl(_owner, _repo, _revision, f.FilePath, _repoType),
                RepoType = _repoType,
                TotalSize = f.Size,
                VerificationOid = f.VerificationOid,
                Status = DownloadStatus.Pending
            });
        }

        // Reset selection checkboxes - selection is now in the queue
        foreach (var f in selected)
            f.IsSelected = false;
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedSize));
        OnPropertyChanged(nameof(CanStartDownload));

        LogService.Info($"Enqueueing {items.Count} files, total {Formatters.FormatSize(totalNeeded)}");

        // Enqueue returns only the items actually added. The byte count feeds OverallTotal, so
        // duplicates never inflate the denominator.
        var (enqueuedCount, enqueuedBytes) = _downloadService.Enqueue(items);

        // Nothing enqueued (all selected items duplicate queued/active paths) - the progress
        // denominator must not grow, and the current run's counters must not be reset.
        if (enqueuedCount == 0)
        {
            StatusMessage = LocalizationService.Instance["Status.AllQueued"];
            return;
        }

        // Run counters reset only when no run is active. Adding files mid-run extends the totals
        // instead, so progress is never reset.
        if (!IsDownloading)
        {
            // First download - start fresh
            ClearSuccessMessage();
            IsDownloading = true;
            IsPaused = false;
            _completedBytesForProgress = 0;
            // Interlocked keeps these resets consistent with the worker-thread increments.
            Interlocked.Exchange(ref _failedCount, 0);
            Interlocked.Exchange(ref _enqueuedCount, 0);
            _completedPaths.Clear();
            _downloadStartTime = DateTime.Now;
            OverallTotal = enqueuedBytes;
            OverallDownloaded = 0;
            OverallProgress = 0;
        }
        else
        {
            // Adding to active download - extend denominator
            OverallTotal += enqueuedBytes;
        }

        // Total enqueued across the run - the completion tally uses this as its denominator.
        Interlocked.Add(ref _enqueuedCount, enqueuedCount);

        if (QueueCount > 0)
            StatusMessage = LocalizationService.Instance.Format("Status.AddedQueue", QueueCount, Pluralize(QueueCount), _downloadService.GetActiveItems().Count + QueueCount);
        else
        {
            int inFlight = _downloadService.GetActiveItems().Count;
            StatusMessage = LocalizationService.Instance.Format("Status.DownloadingN", inFlight, Pluralize(inFlight));
        }
        StatusMessageColor = "#9B82E0";
        IsStatusError = false;
    }
    #endregion

    #region Cancel / Pause
    private void CancelDownload()
    {
        _downloadService.CancelAll();
        IsDownloading = false;
        IsPaused = false;
        OnPropertyChanged(nameof(PauseResumeText));
        StatusMessage = LocalizationService.Instance["Status.Cancelled"];
        StatusMessageColor = "#E5C07B";
        IsStatusError = false;
        ActiveDownloads.Clear();
        LogService.Info("Download cancelled");
    }

    private void TogglePauseResume()
    {
        if (IsPaused)
        {
            _downloadService.ResumeAll();
            IsPaused = false;
            foreach (var ad in ActiveDownloads)
            {
                ad.IsPaused = false;
                ad.UpdateProgress();
            }
        }
        else
        {
            _downloadService.PauseAll();
            IsPaused = true;
            foreach (var ad in ActiveDownloads)
            {
                ad.IsPaused = true;
                ad.UpdateProgress();
            }
        }
        OnPropertyChanged(nameof(PauseResumeText));
        // Refreshes speed and ETA at once, so paused items stop adding speed without waiting up to
        // 300 ms for the next tick.
        OnUiTick(null, EventArgs.Empty);
    }

    private void TogglePauseItem(ActiveDownloadViewModel ad)
    {
        if (_downloadService.IsItemPaused(ad.Item))
        {
            _downloadService.ResumeItem(ad.Item);
            ad.IsPaused = false;
        }
        else
        {
            _downloadService.PauseItem(ad.Item);
            ad.IsPaused = true;
        }
        ad.UpdateProgress();
        // Raised on the view model by name; no IconColor property is declared in this class.
        OnPropertyChanged("IconColor");
        OnUiTick(null, EventArgs.Empty);
    }

    private void CancelItem(ActiveDownloadViewModel ad) => _downloadService.CancelItem(ad.Item);

    private void OpenFolder()
    {
        if (!string.IsNullOrEmpty(DestinationFolder) && Directory.Exists(DestinationFolder))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{DestinationFolder}\"",
                UseShellExecute = false
            });
        }
    }
    #endregion

    #region Event handlers

    private void OnItemProgress(DownloadItem item)
    {
        DispatcherHelpers.BeginInvoke(() =>
        {
            // Refresh the item's tile, then the overall figures.
            var ad = ActiveDownloads.FirstOrDefault(a => a.Item == item);
            ad?.UpdateProgress();
            OnUiTick(null, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Recomputes the overall figures as completed bytes plus the DisplayBytes of tiles whose path
    /// is not in _completedPaths. Returns early while OverallTotal is zero, so nothing divides by
    /// zero and no figures show before a run starts.
    /// </summary>
    private void OnUiTick(object? sender, EventArgs e)
    {
        if (OverallTotal <= 0) return;

        // Active-item remainder = sum(DisplayBytes) across items that haven't completed.
        // Items that reached 100% are excluded: their bytes already live in
        // _completedBytesForProgress, and a straggling tile still holding a partial value
        // would otherwise double-count them into the overall figure.
        long completedCached = Interlocked.Read(ref _completedBytesForProgress);
        long activeRemaining = 0;
        double totalActiveSpeed = 0;
        foreach (var ad in ActiveDownloads)
        {
            // A tile can linger for a moment after its item completes, because removal is posted
            // to the dispatcher. Skipping completed paths keeps its bytes from being counted
            // twice.
            if (_completedPaths.ContainsKey(ad.Item.FilePath)) continue;
            activeRemaining += ad.DisplayBytes;
            if (!ad.IsPaused)
                totalActiveSpeed += ad.DisplaySpeed;
        }

        long totalBytes = completedCached + activeRemaining;
        // Cap the displayed progress at 100% - per-item DisplayBytes can push the sum slightly
        // over OverallTotal; totalBytes itself stays exact.
        double rawPct = OverallTotal > 0 ? (double)totalBytes / OverallTotal * 100 : 0;
        // Example: 1,050 counted bytes against an OverallTotal of 1,000 gives rawPct 105, shown as
        // 100. OverallDownloaded still holds the uncapped 1,050.
        OverallProgress = Math.Min(100, rawPct);
        OverallDownloaded = totalBytes;

        // Overall speed/ETA from the speeds of the unpaused active items.
        if (totalActiveSpeed > 0)
        {
            // Can go negative when the summed bytes overshoot the total, which gives a negative
            // ETA.
            double remainingBytes = OverallTotal - totalBytes;
            double etaSeconds = remainingBytes / totalActiveSpeed;

            OverallSpeedText = LocalizationService.Instance.Format("Info.TotalSpeed", Formatters.FormatSpeed(totalActiveSpeed));
            OverallEtaText = LocalizationService.Instance.Format("Info.TimeLeft", Formatters.FormatEta(TimeSpan.FromSeconds(etaSeconds)));
        }
        else
        {
            OverallSpeedText = "";
            OverallEtaText = "";
        }
    }

    private void OnItemCompleted(DownloadItem item)
    {
        // RoundForDisplay keeps the completed bytes in the same unit as the tiles' DisplayBytes.
        Interlocked.Add(ref _completedBytesForProgress, Formatters.RoundForDisplay(item.TotalSize));
        _completedPaths[item.FilePath] = 1;
        RecordToHistory(item);

        DispatcherHelpers.BeginInvoke(() =>
        {
            long compNow = Interlocked.Read(ref _completedBytesForProgress);
            // Shows only completed bytes for a moment. The OnUiTick call at the end of this block
            // adds back the active remainder.
            OverallDownloaded = compNow;
            // Active-remainder is intentionally not added here - OnUiTick recomputes it right below.
            if (OverallTotal > 0)
                OverallProgress = compNow / (double)OverallTotal * 100;

            var ad = ActiveDownloads.FirstOrDefault(a => a.Item == item);
            if (ad != null) ActiveDownloads.Remove(ad);

            // OnUiTick recalcs from surviving active items - keeps the Speed:/Left:
            // strings fresh after we removed the just-completed item.
            OnUiTick(null, EventArgs.Empty);
        });
    }

    private static void RecordToHistory(DownloadItem item)
    {
        try
        {
            var uri = new Uri(item.DownloadUrl);
            // File URLs look like /<model>/resolve/<rev>/<file> or /<repo_type>/<model>/resolve/<rev>/<file>.
            // Find the "resolve" anchor and rebuild model URL + display name from its neighbours.
            var segs = uri.AbsolutePath.Trim('/').Split('/');
            // Searches for the last "resolve" segment, so an earlier path segment with the same
            // name does not move the anchor. A prefix is added only when resolve is at index 3,
            // meaning one segment sits before owner/repo.
            var resolveIdx = Array.FindLastIndex(segs, s => s.Equals("resolve", StringComparison.OrdinalIgnoreCase));
            string repoDisplay = "";
            string modelUrl = "https://huggingface.co/";
            if (resolveIdx >= 2)
            {
                var owner = Uri.UnescapeDataString(segs[resolveIdx - 2]);
                var repo = Uri.UnescapeDataString(segs[resolveIdx - 1]);
                var prefix = resolveIdx == 3 ? Uri.UnescapeDataString(segs[0]) + "/" : "";
                repoDisplay = $"{owner}/{repo}";
                modelUrl = $"https://huggingface.co/{prefix}{owner}/{repo}";
            }
            else if (segs.Length >= 2)
            {
                repoDisplay = $"{segs[0]}/{segs[1]}";
                modelUrl = $"https://huggingface.co/{repoDisplay}";
            }

            var record = new DownloadHistoryItem
            {
                FileName = item.FileName,
                Repository = repoDisplay,
                RepositoryUrl = modelUrl,
                FileSize = item.TotalSize,
                DownloadedAt = DateTime.Now,
            };
            HistoryService.Add(record);
        }
        catch (Exception ex) { LogService.Warn("RecordToHistory failed: " + ex.Message); }
    }

    private void OnItemError(DownloadItem item, string error)
    {
        // Counted on the worker thread before dispatch, so OnAllCompleted sees the increment even
        // if the UI update has not run yet.
        Interlocked.Add(ref _failedCount, 1);

        DispatcherHelpers.BeginInvoke(() =>
        {
            StatusMessage = LocalizationService.Instance.Format("Error.DownloadFailed", item.FileName, error);
            IsStatusError = true;
            ArmErrorDismiss();
            var ad = ActiveDownloads.FirstOrDefault(a => a.Item == item);
            if (ad != null) ActiveDownloads.Remove(ad);
        });
    }

    private void OnAllCompleted()
    {
        // _failedCount and _completedPaths are mutated by the download worker thread without
        // a shared lock; Volatile.Read at the batch boundary keeps the final tally correct.
        int enqueued = Volatile.Read(ref _enqueuedCount);
        // Read on the calling thread before the UI work is posted, so the tally reflects the batch
        // as it ended.
        int completed = _completedPaths.Count;
        // Enqueued items that neither completed nor reported an error are treated as failed.
        // Example: 5 enqueued, 3 completed and 1 error gives missing 2, and then failed = max(1,
        // 2) = 2.
        int missing = Math.Max(0, enqueued - completed);

        DispatcherHelpers.BeginInvoke(() =>
        {
            IsDownloading = false;
            IsPaused = false;
            OnPropertyChanged(nameof(PauseResumeText));
            TimeSpan duration = DateTime.Now - _downloadStartTime;
            long completedBytes = _completedBytesForProgress;
            int failed = Math.Max(Volatile.Read(ref _failedCount), missing);

            string durationText = Formatters.FormatDuration(duration);

            if (failed > 0)
            {
                // A live error banner keeps the line; the summary only writes when no error is
                // shown.
                if (!IsStatusError)
                {
                    StatusMessage = LocalizationService.Instance.Format("Status.Failed", Formatters.FormatSize(completedBytes), durationText, failed);
                    StatusMessageColor = "#E5C07B";
                }
                // Final progress reflects the bytes that actually completed.
                OverallProgress = OverallTotal > 0 ? Math.Min(100, completedBytes / (double)OverallTotal * 100) : 0;
            }
            else
            {
                StatusMessage = "";   // the success banner takes over
                OverallProgress = 100;
                ShowSuccessMessage();
            }
        });

        LogService.Info($"Download completed: {Formatters.FormatSize(_completedBytesForProgress)} (failed={Volatile.Read(ref _failedCount)}, enqueued={enqueued}, completed={completed}, missing={missing})");
    }

    private void ShowSuccessMessage() => SuccessMessage = LocalizationService.Instance.Format("Status.Success", DateTime.Now.ToString("dd.MM.yyyy"), DateTime.Now.ToString("HH:mm"));
    private void ClearSuccessMessage() => SuccessMessage = "";

    private void OnDownloadCancelled()
    {
        DispatcherHelpers.BeginInvoke(() =>
        {
            IsDownloading = false;
            IsPaused = false;
            OnPropertyChanged(nameof(PauseResumeText));
            // No auto-dismiss for a manual cancel.
            StatusMessage = LocalizationService.Instance["Status.Cancelled"];
            StatusMessageColor = "#E5C07B";
            IsStatusError = false;
        });
        LogService.Info("Download cancelled");
    }

    private void OnQueueChanged()
    {
        DispatcherHelpers.BeginInvoke(() =>
        {
            QueueCount = _downloadService.QueueCount;
            OnPropertyChanged(nameof(HasQueue));
            OnPropertyChanged(nameof(TotalPendingSize));
            RefreshQueueItems();
            UpdateStatusLine();
        });
    }

    /// <summary>
    /// Keeps the "Downloading N file(s) [+ M in queue]" line live while a run is in flight.
    /// An error banner (IsStatusError) keeps ownership of the line.
    /// </summary>
    private void UpdateStatusLine()
    {
        if (!IsDownloading || IsStatusError) return;
        int inFlight = ActiveDownloads.Count;
        if (QueueCount > 0)
            StatusMessage = LocalizationService.Instance.Format("Status.WithQueue", inFlight, Pluralize(inFlight), QueueCount);
        else
            StatusMessage = LocalizationService.Instance.Format("Status.DownloadingN", inFlight, Pluralize(inFlight));
    }
    #endregion

    #region Queue window

    /// <summary>Selected entry in the Downloads queue window. Drives Move Up / Move Down / Delete.</summary>
    public DownloadItem? SelectedQueueItem
    {
        get => _selectedQueueItem;
        set => SetProperty(ref _selectedQueueItem, value);
    }

    private DownloadItem? _selectedQueueItem;

    /// <summary>Refreshes the QueueItems list from the service's queue in one pass instead of incremental diffing.</summary>
    private void RefreshQueueItems()
    {
        // Rebuilt from scratch, so order changes made by MoveQueueItemUp or MoveQueueItemDown show
        // without diffing.
        QueueItems.Clear();
        foreach (var dl in _downloadService.GetQueueItems())
            QueueItems.Add(dl);
    }

    public void MoveQueueUp()
    {
        if (SelectedQueueItem == null) return;
        _downloadService.MoveQueueItemUp(SelectedQueueItem);
        RefreshQueueItems();
    }

    public void MoveQueueDown()
    {
        if (SelectedQueueItem == null) return;
        _downloadService.MoveQueueItemDown(SelectedQueueItem);
        RefreshQueueItems();
    }

    public void DeleteFromQueue()
    {
        if (SelectedQueueItem == null) return;
        _downloadService.RemoveFromQueue(SelectedQueueItem);
        RefreshQueueItems();
    }

    public void ClearQueue()
    {
        _downloadService.ClearQueue();
        RefreshQueueItems();
    }

    public void ShowQueueWindow()
    {
        try
        {
            RefreshQueueItems();
            var qw = new QueueManagerWindow { DataContext = this };
            // An owner is set only when the main window is loaded; assigning an unshown window as
            // owner throws.
            if (Application.Current?.MainWindow is { IsLoaded: true })
                qw.Owner = Application.Current.MainWindow;
            qw.ShowDialog();
        }
        catch (Exception ex)
        {
            LogService.Error("Failed to open QueueManagerWindow", ex);
        }
    }

    /// <summary>
    /// Shows the history window as a non-modal child of the main window. A second call while
    /// the window is still open restores and activates the existing instance instead of
    /// creating a duplicate; the handle is cleared when the window closes.
    /// </summary>
    public void ShowHistoryWindow()
    {
        try
        {
            if (_historyWindow != null)
            {
                if (_historyWindow.WindowState == WindowState.Minimized)
                    _historyWindow.WindowState = WindowState.Normal;
                _historyWindow.Activate();
                return;
            }

            _historyWindow = new HistoryWindow();
            if (Application.Current?.MainWindow is { IsLoaded: true })
                _historyWindow.Owner = Application.Current.MainWindow;
            _historyWindow.Closed += (_, _) =>
            {
                _historyWindow = null;
                // Main window focus is restored when history closes, and the handle is cleared so
                // the next call creates a fresh window.
                Application.Current?.MainWindow?.Activate();
            };
            _historyWindow.Show();
        }
        catch (Exception ex)
        {
            LogService.Error("Failed to open HistoryWindow", ex);
        }
    }

    // Open history window, or null.
    private HistoryWindow? _historyWindow;

    /// <summary>Selects or deselects every filtered file (Select all / Deselect all).</summary>
    private void SetAllFiles(bool selected)
    {
        // Affects only the currently filtered files; files hidden by search or filter keep their
        // selection.
        foreach (var f in FilteredFiles) f.IsSelected = selected;
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedSize));
        OnPropertyChanged(nameof(CanStartDownload));
    }

    #endregion

    #region Active downloads

    private void OnActiveDownloadsChanged() => DispatcherHelpers.BeginInvoke(SyncActiveDownloads);

    private void SyncActiveDownloads()
    {
        var items = _downloadService.GetActiveItems();
        // Materialized with ToList, because the loop removes items from ActiveDownloads.
        foreach (var ad in ActiveDownloads.Where(a => !items.Contains(a.Item)).ToList())
        {
            // An item that left the active set without completing is removed from the denominator,
            // so progress can still reach 100%. Completed items stay in the total because their
            // bytes are already counted.
            if (!_completedPaths.ContainsKey(ad.Item.FilePath))
                OverallTotal = Math.Max(0, OverallTotal - ad.Item.TotalSize);
            ActiveDownloads.Remove(ad);
        }
        foreach (var item in items)
        {
            // Adds a tile only for items not already shown, so repeated change events don't create
            // duplicates.
            if (!ActiveDownloads.Any(a => a.Item == item))
            {
                ActiveDownloads.Add(new ActiveDownloadViewModel { Item = item });
            }
        }

        OnPropertyChanged(nameof(TotalPendingSize));
        UpdateStatusLine();
    }

    #endregion

    #region Filter + derived

    private void ApplyFilter()
    {
        IEnumerable<FileItemViewModel> filtered = Files;
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText.ToLowerInvariant();
            // The search term is lowercased, but the comparison is ordinal and ignores case
            // anyway.
            filtered = filtered.Where(f => f.FileName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                           f.FilePath.Contains(search, StringComparison.OrdinalIgnoreCase));
        }
        // "All" passes through; any specific file type narrows to that type.
        if (SelectedFilter != "All")
        {
            filtered = filtered.Where(f => f.FileType == SelectedFilter);
        }

        FilteredFiles = filtered.ToList();

        // Only mirror the filter count back into the status line while that line is still
        // showing the Found-count headline - other state lines own the line and must not be
        // overwritten by a filter pass.
        if (_statusShowsFoundCount) ShowFoundCount(FilteredFiles.Count);

        OnFileSelectionChanged();
    }

    /// <summary>
    /// Writes the "Found N files" headline and marks it as the current StatusMessage. Every
    /// write of this headline goes through here so `_statusShowsFoundCount` stays accurate.
    /// </summary>
    private void ShowFoundCount(int count)
    {
        // The setter would otherwise clear _statusShowsFoundCount during this very write. The
        // finally block restores the reset even if the formatting throws.
        _suppressStatusFlagReset = true;
        try
        {
            StatusMessage = LocalizationService.Instance.Format("Status.FoundFiles", count);
            _statusShowsFoundCount = true;
        }
        finally
        {
            _suppressStatusFlagReset = false;
        }
    }

    public void OnFileSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedSize));
        OnPropertyChanged(nameof(CanStartDownload));
    }

    #endregion

    #region Helpers

    private static bool IsInsideFolder(string fullPath, string root)
    {
        var normalizedRoot = Path.GetFullPath(root);
        // A trailing separator keeps a sibling like "C:\Downloads2" from passing as inside
        // "C:\Downloads". The comparison ignores case.
        if (!normalizedRoot.EndsWith(Path.DirectorySeparatorChar))
            normalizedRoot += Path.DirectorySeparatorChar;

        return fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks the SHA-256 for download verification: the LFS Oid if present, else the top-level
    /// Oid when it is 64 chars long. Anything that isn't a 64-char hex string yields null.
    /// </summary>
    private static string? GetVerificationOid(HuggingFaceTreeItem item)
    {
        var candidate = item.Lfs?.Oid;
        // The top-level Oid is used only when there is no LFS Oid and it is 64 chars long. Shorter
        // Oids are not taken as SHA-256 values.
        if (string.IsNullOrWhiteSpace(candidate) && item.Oid.Length == 64)
            candidate = item.Oid;
        return IsHexSha256(candidate) ? candidate : null;
    }

    /// <summary>
    /// ASCII-hex check - uses Uri.IsHexDigit (ASCII letters + digits only).
    /// </summary>
    private static bool IsHexSha256(string? oid)
    {
        // Exactly 64 ASCII hex characters are required. Whitespace, null or any other length
        // yields false.
        if (string.IsNullOrWhiteSpace(oid) || oid.Length != 64) return false;
        return oid.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Localized plural form of "file" for n, shared by the status lines.
    /// </summary>
    private static string Pluralize(int n) => LocalizationService.Instance.Plural("Plural.File", n);

    #endregion

    #region Dispose

    private bool _disposed;

    #endregion
}
