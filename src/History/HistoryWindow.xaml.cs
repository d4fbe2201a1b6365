using System.Linq;
using System.Windows;

namespace HuggingFaceDownloader.History
{
    /// <summary>Lists the recorded downloads, newest first.</summary>
    public partial class HistoryWindow : Window
    {
        public HistoryWindow()
        {
            InitializeComponent();
            // The file keeps entries in the order they were added, so they are sorted here.
            HistoryList.ItemsSource = HistoryService.Load().OrderByDescending(h => h.DownloadedAt).ToList();
        }
    }
}
