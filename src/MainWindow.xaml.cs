using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HuggingFaceDownloader.Infrastructure;
using HuggingFaceDownloader.Localization;
using HuggingFaceDownloader.ViewModels;

namespace HuggingFaceDownloader {
    
    
    public partial class MainWindow : Window {
        
        
        public MainWindow() {
            this.InitializeComponent();
            this.Title = "Hugging Face Downloader v" + AppInfo.Version;
            UpdateLangButtons();
            WindowClampBehavior.Attach(this);
            // Click anywhere on a file row (outside the checkbox) toggles its selection.
            FileGrid.PreviewMouseLeftButtonDown += FileGrid_PreviewClick;

            FileGrid.CellEditEnding += (s, e) =>
            {
                if (e.EditAction == DataGridEditAction.Commit)
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (DataContext is MainViewModel vm)
                            vm.OnFileSelectionChanged();
                    });
            };

            var ws = Services.WindowSettingsService.Load();
            if (ws.Width > 0 && ws.Height > 0)
            {
                Left = ws.Left; Top = ws.Top; Width = ws.Width; Height = ws.Height;
            }
            var bounds = Rect.Empty;
            SizeChanged += (_, _) => { if (WindowState != WindowState.Maximized) bounds = new Rect(Left, Top, Width, Height); };
            LocationChanged += (_, _) => { if (WindowState != WindowState.Maximized) bounds = new Rect(Left, Top, Width, Height); };
            Closed += (_, _) =>
            {
                Services.WindowSettingsService.Save(new Models.WindowSettings
                {
                    Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height, IsMaximized = false
                });
                if (DataContext is IDisposable d) d.Dispose();
            };
        }

        // Click on empty area → remove focus from any textbox/combo
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Window-level event: e.Source is this Window, not the clicked element.
            var src = e.OriginalSource as DependencyObject;
            // If the click landed inside some Window, and wasn't inside a textbox/combo - clear focus
            if (FindParent<Window>(src) != null)
            {
                var textBox = FindParent<TextBox>(src);
                var comboBox = FindParent<ComboBox>(src);
                if (textBox == null && comboBox == null)
                    Keyboard.ClearFocus();
            }
        }

        // Click anywhere on a file row (name/size/inner-border included) toggles selection.
        private void FileGrid_PreviewClick(object sender, MouseButtonEventArgs e)
        {
            var src = e.OriginalSource as DependencyObject;
            if (FindParent<CheckBox>(src) != null) return; // the checkbox itself toggles itself

            var row = FindParent<DataGridRow>(src);
            if (row?.Item is FileItemViewModel item)
            {
                item.IsSelected = !item.IsSelected;
                e.Handled = true; // don't let DataGrid's own selection logic fight it
            }
        }

        // Nearest element of type T at or above the clicked element; content elements such as a
        // Run have no visual parent, so the logical tree is walked for them.
        private static T? FindParent<T>(DependencyObject? element) where T : DependencyObject
        {
            while (element != null && element is not T)
                element = element is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            return element as T;
        }

        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string lang)
            {
                if (DataContext is MainViewModel vm)
                    vm.SetLanguage(lang);
                UpdateLangButtons();
            }
        }

        private void UpdateLangButtons()
        {
            var lang = LocalizationService.Instance.Language;
            RuBtn.BorderBrush = (Brush)new BrushConverter().ConvertFromString(lang == "ru" ? "#9678BE" : "#3F3F46")!;
            EnBtn.BorderBrush = (Brush)new BrushConverter().ConvertFromString(lang != "ru" ? "#9678BE" : "#3F3F46")!;
        }

        private void Telegram_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://t.me/example_author",
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
