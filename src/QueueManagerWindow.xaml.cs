/*
 * Code-behind for a non-modal window that shows the main view model's queue and edits it through
 * buttons. The view model is taken from DataContext on Loaded, and until then every action returns
 * early. Each action copies the list's selection into the view model's SelectedQueueItem, calls
 * the matching view-model method, rebuilds the list through RefreshList and restores a nearby
 * selection. RefreshList also renumbers rows and retranslates the title and subtitle, and it
 * reruns when the localization indexer changes.
 */
using HuggingFaceDownloader.Infrastructure;
using HuggingFaceDownloader.Localization;
using HuggingFaceDownloader.Models;
using HuggingFaceDownloader.ViewModels;
using HuggingFaceDownloader.History;
using System.ComponentModel;
using System.Windows;

namespace HuggingFaceDownloader;

/// <summary>
/// Standalone Queue Manager — a non-modal window that lets the
/// user reorder or delete queued items via buttons.
/// The window mutates <see cref="MainViewModel.QueueItems"/> in place.
/// </summary>
public partial class QueueManagerWindow : Window
{
    private MainViewModel? _vm;
    /// <summary>
    /// Kept in a field so the same delegate can be removed on Closed; otherwise the localization
    /// singleton would keep a reference to the closed window.
    /// </summary>
    private PropertyChangedEventHandler? _locHandler;

    public QueueManagerWindow()
    {
        InitializeComponent();
        WindowClampBehavior.Attach(this);
        Loaded += OnLoaded;

        UpBtn.Click += (_, _) => Move(-1);
        DownBtn.Click += (_, _) => Move(1);
        DeleteBtn.Click += (_, _) => Delete();
        ClearBtn.Click += (_, _) =>
        {
            // GetValueOrDefault turns a null dialog result, such as closing the dialog without
            // choosing, into false, so the queue is cleared only on an explicit confirm.
            if (!new ConfirmDialog(LocalizationService.Instance["Dialog.ClearQueue"], LocalizationService.Instance["Dialog.ClearQueueTitle"], LocalizationService.Instance["Btn.Clear"]) { Owner = this }.ShowDialog().GetValueOrDefault()) return;
            _vm?.ClearQueue();
            RefreshList();
        };

        // Live-update culture strings whenever the user switches language
        // while this window is open — Title and the
        // "N files in queue" subtitle re-translate on the spot.
        _locHandler = (_, e) => { if (e.PropertyName == "Item[]") RefreshList(); };
        LocalizationService.Instance.PropertyChanged += _locHandler;
        Closed += (_, _) => LocalizationService.Instance.PropertyChanged -= _locHandler!;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) _vm = vm;
        RefreshList();
    }

    private void Move(int direction)
    {
        if (_vm is null) return;
        // Taken before the refresh, because rebinding resets the selection. For example, moving
        // down from index 2 in a three-item list clamps 3 back to 2.
        var idx = QueueList.SelectedIndex;
        ApplySelection();
        if (direction < 0) _vm.MoveQueueUp(); else _vm.MoveQueueDown();
        RefreshList();
        if (QueueList.Items.Count > 0)
            QueueList.SelectedIndex = Math.Clamp(idx + direction, 0, QueueList.Items.Count - 1);
    }

    private void Delete()
    {
        if (_vm is null) return;
        if (!new ConfirmDialog(LocalizationService.Instance["Dialog.DeleteQueueItem"], LocalizationService.Instance["Dialog.DeleteQueueItemTitle"], LocalizationService.Instance["Btn.Delete"]) { Owner = this }.ShowDialog().GetValueOrDefault()) return;
        var idx = QueueList.SelectedIndex;
        ApplySelection();
        _vm.DeleteFromQueue();
        RefreshList();
        if (QueueList.Items.Count > 0)
            QueueList.SelectedIndex = Math.Min(idx, QueueList.Items.Count - 1);
    }

    private void ApplySelection()
    {
        if (_vm is not null && QueueList.SelectedItem is DownloadItem d) _vm.SelectedQueueItem = d;
    }

    private void RefreshList()
    {
        if (_vm is null) return;
        // RowNumber is the 1-based display position and is rewritten after every change.
        for (int i = 0; i < _vm.QueueItems.Count; i++) _vm.QueueItems[i].RowNumber = i + 1;
        // Assigning the same collection instance would not change the property, so clearing it
        // first forces the list to regenerate its rows.
        QueueList.ItemsSource = null;
        QueueList.ItemsSource = _vm.QueueItems;
        Title = $"{LocalizationService.Instance["Win.Queue"]} ({_vm.QueueItems.Count})";
        HeaderSubtitle.Text = LocalizationService.Instance.Format("Queue.FilesIn", _vm.QueueItems.Count);
    }
}
