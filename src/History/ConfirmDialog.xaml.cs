using System.Windows;

namespace HuggingFaceDownloader.History
{
    /// <summary>Modal yes/cancel question; ShowDialog() is true only when the confirm button was clicked.</summary>
    public partial class ConfirmDialog : Window
    {
        public ConfirmDialog(string message, string title, string confirmText)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            ConfirmBtn.Content = confirmText;
            ConfirmBtn.Click += (_, _) => DialogResult = true;
        }
    }
}
