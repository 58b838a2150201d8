/*
 * Folder icon control that switches between a static icon and a text glyph to show editing,
 * syncing, uploading or downloading. Four bool dependency properties and a mouse-hover flag all
 * feed one method, ToggleSymbol, which runs again whenever any of them changes. When no flag is
 * set, the plain icon element is shown and the glyph element is collapsed. Otherwise one glyph is
 * chosen by a fixed priority.
 */
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DependencyProperty = System.Windows.DependencyProperty;
using UserControl = System.Windows.Controls.UserControl;

namespace BRIVABEX.ClientPC.Controls
{
    public partial class FolderIcon : UserControl
    {
        /// <summary>
        /// Set only by mouse enter and leave. While true it shows the edit glyph just as IsEditing
        /// does, but it is not a dependency property and calls ToggleSymbol directly.
        /// </summary>
        private bool IsEditingHover = false;
        public FolderIcon()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each of the four properties defaults to false and registers a change callback that runs
        /// ToggleSymbol, so setting them from bindings or code updates the glyph at once.
        /// </summary>
        public static readonly DependencyProperty IsDownloadingProperty = DependencyProperty.Register("IsDownloading", typeof(bool), typeof(FolderIcon),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnDownloadingChanged));
        public static readonly DependencyProperty IsUploadingProperty = DependencyProperty.Register("IsUploading", typeof(bool), typeof(FolderIcon),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnUploadingChanged));
        public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register("IsEditing", typeof(bool), typeof(FolderIcon),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnEditingChanged));
        public static readonly DependencyProperty IsSyncingProperty = DependencyProperty.Register("IsSyncing", typeof(bool), typeof(FolderIcon),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnSyncingChanged));

        public bool IsDownloading
        {
            get { return (bool)GetValue(IsDownloadingProperty); }
            set { SetValue(IsDownloadingProperty, value); }
        }
        public bool IsUploading
        {
            get { return (bool)GetValue(IsUploadingProperty); }
            set { SetValue(IsUploadingProperty, value); }
        }
        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }
        public bool IsSyncing
        {
            get { return (bool)GetValue(IsSyncingProperty); }
            set { SetValue(IsSyncingProperty, value); }
        }

        /// <summary>
        /// Skipped while IsEditing is true because the edit glyph outranks the download glyph, so
        /// the display would not change. The IsEditing callback redraws when editing ends.
        /// </summary>
        private static void OnDownloadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FolderIcon ctl = (FolderIcon)d;
            if (!ctl.IsEditing)
                ctl.ToggleSymbol();
        }
        /// <summary>
        /// Same rule as the download callback: while editing, a change in upload state cannot
        /// affect what is shown.
        /// </summary>
        private static void OnUploadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FolderIcon ctl = (FolderIcon)d;
            if (!ctl.IsEditing)
                ctl.ToggleSymbol();
        }
        private static void OnEditingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FolderIcon ctl = (FolderIcon)d;
            ctl.ToggleSymbol();
        }
        private static void OnSyncingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FolderIcon ctl = (FolderIcon)d;
            ctl.ToggleSymbol();
        }

        /// <summary>
        /// Hovering forces the edit glyph even when no property is set. Leaving recomputes the
        /// display from the properties alone.
        /// </summary>
        private void UIElement_OnMouseEnter(object sender, MouseEventArgs e)
        {
            IsEditingHover = true;
            ToggleSymbol();
        }

        private void UIElement_OnMouseLeave(object sender, MouseEventArgs e)
        {
            IsEditingHover = false;
            ToggleSymbol();
        }

        /// <summary>
        /// Glyph characters written into the Image text element, used only by ToggleSymbol.
        /// </summary>
        private const string EditSymbolCode = "\xE70F";
        private const string DownloadSymbolCode = "\xE896";
        private const string UploadSymbolCode = "\xE898";
        private const string UpDownSymbolCode = "\xE8CB";
        private const string SyncSymbolCode = "\xE895";
        /// <summary>
        /// Priority runs from edit (or hover), to sync, to both transfers, to upload, to download.
        /// For example, IsDownloading and IsUploading both true with nothing else set gives the
        /// combined up/down glyph, and adding IsSyncing switches it to the sync glyph.
        /// </summary>
        private void ToggleSymbol()
        {
            if (IsEditing || IsSyncing || IsDownloading || IsUploading || IsEditingHover)
            {
                Icon.Visibility = Visibility.Collapsed;
                Image.Visibility = Visibility.Visible;
                if(IsEditing || IsEditingHover)
                    Image.Text = EditSymbolCode;
                else if (IsSyncing)
                {
                    Image.Text =  SyncSymbolCode;
                }
                else if (IsDownloading && IsUploading)
                {
                    Image.Text = UpDownSymbolCode;
                }
                else if (IsUploading)
                {
                    Image.Text = UploadSymbolCode;
                }
                else if (IsDownloading)
                {
                    Image.Text =  DownloadSymbolCode;
                }
            }
            else
            {
                // With no flags set, the glyph text is left as it was and only hidden.
                Icon.Visibility = Visibility.Visible;
                Image.Visibility = Visibility.Collapsed;
            }
        }
    }
}
