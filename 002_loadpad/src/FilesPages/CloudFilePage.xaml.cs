/*
 * Lists a cloud service's book files as a selectable page and downloads the one picked. A subclass
 * supplies the raw cloud listing, which FillFileList filters into Model.FilesList. When a file is
 * picked, DoFileSelected stores it in SelectedFile and runs a download action supplied by the
 * caller. The page then closes. A long press builds a popup whose only option deletes the held
 * item.
 */
using loadpad.FilesPagesHelpers;
using loadpad.Helpers;
using loadpad.Interfaces;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syncfusion.XForms.PopupLayout;
using Syncfusion.XForms.TreeView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.FilesPages
{
    public abstract partial class CloudFilePage : BaseFilePage
    {
        private NovelFileInfo _selectedFile;
        protected bool isFileSelected = false;
        /// <summary>
        /// Setting a non-null file also copies its formatted date into lastSelected. Setting null
        /// keeps the previous value.
        /// </summary>
        protected NovelFileInfo SelectedFile
        {
            get => _selectedFile;
            set
            {
                _selectedFile = value;
                if (_selectedFile != null) lastSelected = _selectedFile.DateTimeFormatted;
            }
        }

        protected int updateTimer = 10;

        public CloudFilePage(FilesPage page)
        {
            InitializeComponent();
            OwnerPage = page;
            BindingContext = this;
            SelectedFile = null;
            SecondRowHeight = 16;
        }

        /// <summary>
        /// Each time the page appears, the selection flag is reset before the list is refreshed.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            isFileSelected = false;
            await UpdateFileList();
        }

        protected override async Task FillFileList()
        {
            var rawFiles = await GetRawFileList();
            // A null listing leaves the existing Model.FilesList untouched instead of clearing it.
            if (rawFiles == null) return;
            Model.FilesList = new List<IFileInfo>();
            foreach (var rawFile in rawFiles)
            {
                // Each file has its own try block, so a failing entry is logged and skipped while
                // the rest are still added.
                try
                {
                    // The check is case-sensitive: "Book ASCII.txt" is skipped, while "Book.txt"
                    // and "Book ascii.txt" are added.
                    if (rawFile.Name.IndexOf("ASCII") == -1)
                    {
                        NovelFileInfo newFile = new NovelFileInfo(rawFile.Name);
                        Model.FilesList.Add(newFile);
                    }
                }
                catch (Exception ex) { App.Logger.WriteDebugLog("FillFileList error: " + ex.Message); }
            }
        }
        protected abstract Task<List<CloudFileInfo>> GetRawFileList();

        protected async Task DoFileSelected(Func<Task> action, SelectedItemChangedEventArgs args)
        {
            try
            {
                SelectedFile = (NovelFileInfo)args.SelectedItem;
                // A file already on the device returns here without downloading and without
                // closing the page.
                if (OwnerPage.FileExists(SelectedFile.FileName)) return;         
                NavigationPage.SetHasBackButton(this, false);
                Utilities.ShowProgress(BusyIndicator, "Downloading...", true);
                // The finally block restores the busy indicator and back button even when the
                // download throws. The exception then reaches the outer catch, so PopAsync is
                // skipped and the user sees a toast.
                try
                {
                    await action();
                }
                finally
                {
                    Utilities.HideProgress(BusyIndicator);
                    NavigationPage.SetHasBackButton(this, true);
                }
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                DependencyService.Get<IMainActivity>().MakeLongToast(ex.Message);
                Utilities.TrackError(ex);
            }
        }

        protected override SfPopupLayout PreparePopup(ItemHoldingEventArgs eventArgs)
        {
            SfPopupLayout popup = CreatePopup();
            popup.PopupView.ContentTemplate = new DataTemplate(() =>
            {
                StackLayout main = new StackLayout() { Orientation = StackOrientation.Vertical };
                StackLayout root = new StackLayout() { Orientation = StackOrientation.Horizontal };
                Label deleteLabel = new Label
                {
                    Text = "Delete current",
                    FontSize = 16,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(30, 10, 10, 10),
                    TextColor = Color.Red
                };
                deleteLabel.BindingContext = deleteLabel;
                TapGestureRecognizer deleteTapGestureRecognizer = new TapGestureRecognizer() { NumberOfTapsRequired = 1 };
                deleteTapGestureRecognizer.Tapped += (s, e) =>
                {
                    // The delete runs only when the held node's content is an IFileInfo. After
                    // deleting, the popup is closed.
                    if (!(eventArgs.Node.Content is IFileInfo file)) return;
                    DeleteCurrentClick(file);
                    popup.IsOpen = false;
                };
                deleteLabel.GestureRecognizers.Add(deleteTapGestureRecognizer);
                root.Children.Add(deleteLabel);
                main.Children.Add(root);
                return main;
            });
            return popup;
        }

        protected override bool CanUsePopup() => false;
    }
}
