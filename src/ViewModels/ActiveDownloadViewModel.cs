/*
 * Presents one running download's numbers to the UI. UpdateProgress reads the DownloadItem and
 * recomputes every displayed value; the caller decides when to call it. Bytes and speed are
 * rounded to display precision first, so the text agrees with DisplayBytes and DisplaySpeed.
 */
using HuggingFaceDownloader.Infrastructure;
using HuggingFaceDownloader.Models;

namespace HuggingFaceDownloader.ViewModels;

public class ActiveDownloadViewModel : NotifyPropertyChanged
{
    public required DownloadItem Item { get; init; }

    public string FileName => Item.FileName;

    private double _progress;
    /// <summary>
    /// These are set only by UpdateProgress and raise no change notification.
    /// </summary>
    public double DisplaySpeed { get; private set; }
    public long DisplayBytes { get; private set; }

    public double Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    private string _speed = "";
    public string Speed
    {
        get => _speed;
        set => SetProperty(ref _speed, value);
    }

    private string _eta = "";
    public string Eta
    {
        get => _eta;
        set => SetProperty(ref _eta, value);
    }

    private string _display = "";
    public string Display
    {
        get => _display;
        set => SetProperty(ref _display, value);
    }

    private bool _isPaused;
    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            // IconColor depends on IsPaused, so it is announced only when the pause state really
            // changes.
            if (SetProperty(ref _isPaused, value))
                OnPropertyChanged(nameof(IconColor));
        }
    }

    private bool _percentVisible;
    public bool PercentVisible
    {
        get => _percentVisible;
        private set => SetProperty(ref _percentVisible, value);
    }

    public string IconColor => IsPaused ? "#4EC9B0" : "#F0C55B"; // green/yellow

    public void UpdateProgress()
    {
        // The percentage is capped at 100 if the downloaded count exceeds the total. Zero or
        // unknown totals show 0, and 512 of 2048 bytes gives 25.
        Progress = Item.TotalSize > 0
            ? Math.Min(100, (double)Item.DownloadedBytes / Item.TotalSize * 100)
            : 0;
        PercentVisible = Progress >= 1;
        DisplayBytes = Formatters.RoundForDisplay(Item.DownloadedBytes);
        // When paused or at zero speed, the rate and estimate show dashes rather than a stale
        // value.
        var speedStopped = IsPaused || Item.SpeedBytesPerSecond <= 0;
        DisplaySpeed = speedStopped ? 0 : Formatters.RoundForDisplay(Item.SpeedBytesPerSecond);
        Speed = speedStopped ? "—" : Formatters.FormatSpeed(DisplaySpeed);
        Eta = speedStopped ? "—" : Formatters.FormatEta(Item.EstimatedTimeRemaining);
        Display = $"{Formatters.FormatSize(DisplayBytes)} / {Formatters.FormatSize(Item.TotalSize)}";
    }

}
