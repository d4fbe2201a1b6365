/*
 * Describes one repository file in a selectable list. The owner registers a single selection
 * callback, which fires after each real change of IsSelected but not when the same value is
 * assigned again.
 */
using HuggingFaceDownloader.Infrastructure;

namespace HuggingFaceDownloader.ViewModels;

public class FileItemViewModel : NotifyPropertyChanged
{
    public required string FileName { get; init; }
    public required string FilePath { get; init; }
    public required long Size { get; init; }
    public required string FileType { get; init; }
    public required string Oid { get; init; }
    public string? VerificationOid { get; init; }

    private bool _isSelected;
    private Action? _onSelectionChanged;

    /// <summary>
    /// This replaces any earlier callback, since only one is kept.
    /// </summary>
    public void SetSelectionCallback(Action callback)
    {
        _onSelectionChanged = callback;
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
                _onSelectionChanged?.Invoke();
        }
    }

    public string DisplaySize => Formatters.FormatSize(Size);
}
