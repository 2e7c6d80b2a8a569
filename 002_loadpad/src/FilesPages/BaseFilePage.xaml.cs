/*
 * Abstract page that lists files in a two-level tree of titles and files. Subclasses supply the
 * file list, deletion, tap handling and the long-press popup, while the base class sorts, groups
 * and binds the data. UpdateFileList runs the refresh in a fixed order: FillFileList,
 * SortFileList, FillTitles, BuildFilesTree and ExpandNodes, with a busy indicator shown throughout
 * and any error text shown as a toast afterwards. The _popupIsOpened flag is shared by the hold
 * handler, the popup's Closed event and CommonPopupMenuHandler, so at most one popup opens at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using loadpad.FilesPagesHelpers;
using loadpad.Helpers;
using loadpad.Interfaces;
using loadpad.Popup;
using Syncfusion.TreeView.Engine;
using Syncfusion.XForms.PopupLayout;
using Syncfusion.XForms.TreeView;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ItemTappedEventArgs = Syncfusion.XForms.TreeView.ItemTappedEventArgs;

namespace loadpad.FilesPages
{
    [XamlCompilation( XamlCompilationOptions.Compile )]
    public abstract partial class BaseFilePage : ContentPage
    {
        protected FilesPage OwnerPage;
        /// <summary>
        /// Static, so every derived page shares it. ExpandNodes matches it as a substring of title
        /// names, and the empty string means no extra node is expanded.
        /// </summary>
        protected static string lastSelected = "";

        /// <summary>
        /// Set when a hold opens a popup and cleared by the popup's Closed event or by
        /// CommonPopupMenuHandler; while it is true, further holds are ignored.
        /// </summary>
        protected bool _popupIsOpened;

        public loadpad.FilesPagesHelpers.FilesViewModel Model { get; protected set; }

        public List<IFileInfo> CurrentFilesList { get; set; }

        /// <summary>
        /// These are base heights; the constructor adds the display scale, so a scale of 2 makes
        /// both 48.
        /// </summary>
        protected int RowHeight = 46;
        protected int SecondRowHeight = 46;
        protected string errorMessage = "";

        /// <summary>
        /// The &amp;&amp; short-circuits, so the iCloud service is only looked up on iOS.
        /// </summary>
        internal static bool HasICloud => App.IsIOS && DependencyService.Get<IICloudServer>().Enabled;

        public BaseFilePage()
        {
            InitializeComponent();
            // The cast truncates, so a scale of 2.75 adds 2.
            int scale = ( int )DependencyService.Get< IMainActivity >().GetDisplayScale();
            RowHeight += scale;
            SecondRowHeight += scale;
            Model = new FilesViewModel();
            BindingContext = Model;
            TreeView.ItemHolding += TreeViewItemHolding;
        }

        /// <summary>
        /// Always expands the first root node. Because FillTitles orders titles by name descending,
        /// this is the highest-named title. It then also expands the first title whose name
        /// contains lastSelected, using an ordinal comparison.
        /// </summary>
        void ExpandNodes()
        {
            if( TreeView.Nodes.Count > 0 )
            {
                var titleNode = TreeView.Nodes.First();
                TreeView.ExpandNode( titleNode );
                if( lastSelected != "" )
                {
                    // The cast assumes every root node's content is a Title.
                    titleNode = TreeView.Nodes.Where( n => ( ( Title )n.Content ).Name.IndexOf( lastSelected, StringComparison.Ordinal ) > -1 ).FirstOrDefault();
                    if( titleNode != null )
                    {
                        TreeView.ExpandNode( titleNode );
                    }
                }
            }
        }

        public void BuildFilesTree()
        {
            try
            {
                TreeView.ItemsSource = Model.Titles;
            }
            catch( Exception ex )
            {
                errorMessage = "UpdateFileList 2nd stage error";
                App.Logger.WriteDebugLog( "UpdateFileList error: " + ex.Message, false );
            }
        }

        protected void FillTitles()
        {
            // LINQ GroupBy keeps source order inside each group, so the files under a title stay
            // in the order SortFileList produced.
            var titleList = Model.FilesList
                .GroupBy( p => p.Title )
                .Select( g => new Title( g.Key, g.ToList() ) )
                .OrderByDescending( g => g.Name );
            Model.Titles = new ObservableCollection< Title >( titleList );
        }

        protected async Task UpdateFileList()
        {
            errorMessage = "";
            Utilities.ShowProgress( BusyIndicator, "Updating...", true );
            try
            {
                await FillFileList();
                // A null list skips the rebuild, so the previously bound tree stays visible.
                if( Model.FilesList != null )
                {
                    SortFileList();
                    FillTitles();
                    BuildFilesTree();
                    ExpandNodes();
                }
            }
            catch( Exception ex )
            {
                errorMessage = "UpdateFileList 1st stage error";
                App.Logger.WriteDebugLog( "UpdateFileList error: " + ex.Message, false );
            }
            finally
            {
                Utilities.HideProgress( BusyIndicator );
            }
            // errorMessage can be set by either catch block, including the one in BuildFilesTree.
            // It is reset at the start of this method, so only errors from this run are shown.
            if( !string.IsNullOrWhiteSpace( errorMessage ) )
            {
                DependencyService.Get<IMainActivity>().MakeLongToast( errorMessage );
            }
        }

        /// <summary>
        /// Newest first, with ties broken by file name descending; overrides change the order of
        /// files within each title.
        /// </summary>
        protected virtual void SortFileList()
        {
            Model.FilesList = Model.FilesList.OrderByDescending(f => f.FileDateTime).
                ThenByDescending(f => f.FileName).ToList();
        }


        protected void CommonPopupMenuHandler()
        {
            _popupIsOpened = false;
        }

        /// <summary>
        /// Clears the popup flag before anything else, so a new popup can open even if the user
        /// cancels. The bool result of Delete is not checked, and the list is refreshed either way.
        /// UpdateFileList shows and hides its own indicator, so "Updating..." replaces
        /// "Deleting...".
        /// </summary>
        protected async void DeleteCurrentClick(IFileInfo fileInfo)
        {
            CommonPopupMenuHandler();
            if( fileInfo == null )
            {
                return;
            }
            // The %5D and %5B sequences are removed from the name only for the message text.
            if( !await TwoButtonsDialog.Show( "File " + fileInfo.FileName.Replace("%5D","").Replace("%5B","") + " will be deleted. Continue?", "Delete file", "Ok", "Cancel" ) )
            {
                return;
            }

            Utilities.ShowProgress( BusyIndicator, "Deleting...", true );
            try
            {
                await Delete( fileInfo );
                await UpdateFileList();
            }
            finally
            {
                Utilities.HideProgress( BusyIndicator );
            }
        }

        protected SfPopupLayout CreatePopup()
        {
            var popup = new SfPopupLayout {ShowOverlayAlways = false};
            // Resets the flag when the popup is dismissed without a menu choice, so holds work
            // again.
            popup.Closed += ( s, e ) => { _popupIsOpened = false; };
            popup.PopupView.AutoSizeMode = AutoSizeMode.Height;
            popup.PopupView.ShowCloseButton = false;
            popup.PopupView.ShowHeader = false;
            popup.PopupView.ShowFooter = false;
            popup.PopupView.Margin = new Thickness( 10, 10, 10, 20 );
            return popup;
        }

        protected virtual void TreeViewItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Only file nodes are forwarded; title nodes and empty nodes are ignored.
            if( e.Node == null || e.Node.Content == null || !( e.Node.Content is IFileInfo ) ) return;
            FileSelected(this, new SelectedItemChangedEventArgs(e.Node.Content, 0));
        }

        /// <summary>
        /// Worked example with scale 2 off iOS: title rows are 48+40=88 and file rows are
        /// 48+100=148. On iOS both kinds of row use RowHeight.
        /// </summary>
        protected virtual void TreeViewQueryNodeSize( object sender, Syncfusion.XForms.TreeView.QueryNodeSizeEventArgs e )
        {
            TreeViewNode selectedItem = e.Node;
            if( selectedItem == null )
            {
                e.Height = 0;
            }
            else if( selectedItem.Level == 0 )
            {
                e.Height = App.IsIOS ? RowHeight : RowHeight + 40;
            }
            else
            {
                e.Height = App.IsIOS ? RowHeight : SecondRowHeight + 100;
            }
            e.Handled = true;
        }

        protected void TreeViewItemHolding( object sender, ItemHoldingEventArgs eventArgs )
        {
            // Marked handled before any check, so the tree's default hold behaviour is suppressed
            // even when no popup opens.
            eventArgs.Handled = true;

            if( !CanUsePopup() )
            {
                return;
            }

            if( _popupIsOpened )
            {
                return;
            }

            if( !(eventArgs.Node.Content is IFileInfo))
            {
                return;
            }

            // The flag is set before PreparePopup so a repeated hold cannot open a second popup;
            // the popup then appears at the touch position.
            _popupIsOpened = true;
            var popup = PreparePopup( eventArgs );

            Point point = eventArgs.Position;
            popup.Show( point.X, point.Y );
        }

        protected abstract void FileSelected(object sender, SelectedItemChangedEventArgs args);

        protected abstract Task FillFileList();

        protected abstract Task< bool > Delete( IFileInfo fileInfo );

        protected abstract SfPopupLayout PreparePopup( ItemHoldingEventArgs eventArgs );

        protected abstract bool CanUsePopup();
    }
}
