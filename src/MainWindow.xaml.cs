#pragma warning disable CS1591

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HuggingFaceDownloader {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        
        #line 95 "..\..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button RuBtn;
        
        #line default
        #line hidden
        
        
        #line 101 "..\..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.Button EnBtn;
        
        #line default
        #line hidden
        
        
        #line 217 "..\..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.DataGrid FileGrid;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// MainWindow
        /// </summary>
        public MainWindow() {
            this.InitializeComponent();
            this.Title = "Hugging Face Downloader v" + HuggingFaceDownloader.Infrastructure.AppInfo.Version;
            UpdateLangButtons();
            HuggingFaceDownloader.Infrastructure.WindowClampBehavior.Attach(this);
            // Click anywhere on a file row (outside the checkbox) toggles its selection.
            FileGrid.PreviewMouseLeftButtonDown += FileGrid_PreviewClick;

            FileGrid.CellEditEnding += (s, e) =>
            {
                if (e.EditAction == DataGridEditAction.Commit)
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (DataContext is HuggingFaceDownloader.ViewModels.MainViewModel vm)
                            vm.OnFileSelectionChanged();
                    });
            };

            var ws = Services.WindowSettingsService.Load();
            if (ws.Width > 0 && ws.Height > 0)
            {
                Left = ws.Left; Top = ws.Top; Width = ws.Width; Height = ws.Height;
            }
            var _bounds = Rect.Empty;
            SizeChanged += (_, _) => { if (WindowState != WindowState.Maximized) _bounds = new Rect(Left, Top, Width, Height); };
            LocationChanged += (_, _) => { if (WindowState != WindowState.Maximized) _bounds = new Rect(Left, Top, Width, Height); };
            Closed += (_, _) =>
            {
                Services.WindowSettingsService.Save(new Models.WindowSettings
                {
                    Left = _bounds.Left, Top = _bounds.Top, Width = _bounds.Width, Height = _bounds.Height, IsMaximized = false
                });
                if (DataContext is IDisposable d) d.Dispose();
            };
        }

        // Click on empty area → remove focus from any textbox/combo
        private void Window_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Window-level event: e.Source is this Window, not the clicked element.
            var src = e.OriginalSource as DependencyObject;
            // If the click landed inside some Window, and wasn't inside a textbox/combo - clear focus
            if (FindParent<Window>(src) != null)
            {
                var parent = FindParent<TextBox>(src);
                var parent2 = FindParent<ComboBox>(src);
                if (parent == null && parent2 == null)
                    System.Windows.Input.Keyboard.ClearFocus();
            }
        }

        // Click anywhere on a file row (name/size/inner-border included) toggles selection.
        private void FileGrid_PreviewClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var src = e.OriginalSource as DependencyObject;
            if (FindParent<CheckBox>(src) != null) return; // the checkbox itself toggles itself

            var row = FindParent<DataGridRow>(src);
            if (row?.Item is HuggingFaceDownloader.ViewModels.FileItemViewModel item)
            {
                item.IsSelected = !item.IsSelected;
                e.Handled = true; // don't let DataGrid's own selection logic fight it
            }
        }

        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string lang)
            {
                if (DataContext is HuggingFaceDownloader.ViewModels.MainViewModel vm)
                    vm.SetLanguage(lang);
                UpdateLangButtons();
            }
        }

        private void UpdateLangButtons()
        {
            var lang = HuggingFaceDownloader.Localization.LocalizationService.Instance.Language;
            RuBtn.BorderBrush = (Brush)new BrushConverter().ConvertFromString(lang == "ru" ? "#9678BE" : "#3F3F46")!;
            EnBtn.BorderBrush = (Brush)new BrushConverter().ConvertFromString(lang != "ru" ? "#9678BE" : "#3F3F46")!;
        }

        private void Telegram_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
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
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.13.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/HuggingFaceDownloader;component/mainwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\MainWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.13.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 83 "..\..\..\..\MainWindow.xaml"
            ((HuggingFaceDownloader.MainWindow)(target)).PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(this.Window_PreviewMouseDown);
            
            #line default
            #line hidden
            return;
            case 2:
            this.RuBtn = ((System.Windows.Controls.Button)(target));
            
            #line 95 "..\..\..\..\MainWindow.xaml"
            this.RuBtn.Click += new System.Windows.RoutedEventHandler(this.Lang_Click);
            
            #line default
            #line hidden
            return;
            case 3:
            this.EnBtn = ((System.Windows.Controls.Button)(target));
            
            #line 101 "..\..\..\..\MainWindow.xaml"
            this.EnBtn.Click += new System.Windows.RoutedEventHandler(this.Lang_Click);
            
            #line default
            #line hidden
            return;
            case 4:
            
            #line 109 "..\..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Telegram_Click);
            
            #line default
            #line hidden
            return;
            case 5:
            this.FileGrid = ((System.Windows.Controls.DataGrid)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
