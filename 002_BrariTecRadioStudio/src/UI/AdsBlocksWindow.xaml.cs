/*
 * Shows the ads and the blocks that MainWindow supplies as popup rows, and turns each button, drop
 * and confirmation into a call on the host. After a host call the window rebuilds both lists
 * through RefreshAllData. The old ad is selected again by file path, ignoring case, and the old
 * block by Id, and the block's item list follows whichever block is selected. Actions that need a
 * row do nothing when no row is selected. Removing an ad or a block first needs a Yes in a warning
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrariTecRadioStudio.Models;
using BrariTecStudio.Ui;

namespace BrariTecRadioStudio.UI
{
    /// <summary>
    /// The classic ads and blocks window: two tabs over MainWindow's popup rows. Every action goes
    /// back to MainWindow, which changes the lists and calls RefreshAllData on this window.
    /// </summary>
    public partial class AdsBlocksWindow : Window
    {
        private readonly MainWindow _host;

        public AdsBlocksWindow(MainWindow host)
        {
            // A null host throws here, before any of the window's controls are built.
            _host = host ?? throw new ArgumentNullException(nameof(host));
            InitializeComponent();
            OasWindow.Apply(this);
            LanguageManager.ApplyTo(this);
        }

        /// <summary>0 shows the ads tab, 1 the blocks tab.</summary>
        public void SelectTab(int tab) => Tabs.SelectedIndex = tab == 1 ? 1 : 0;

        public void RefreshAllData()
        {
            // RefreshBlocks also rebuilds the item list of the selected block, so nothing more is
            // needed here.
            RefreshAds();
            RefreshBlocks();
        }

        public void ApplyLanguage()
        {
            LanguageManager.ApplyTo(this);
            // Status and countdown texts are built by MainWindow in the current language.
            RefreshAllData();
        }

        private static string T(string key) => LanguageManager.T(key);

        private void RefreshAds()
        {
            // The selection is kept by file path across refreshes, since the rows are rebuilt.
            var selected = (AdsList.SelectedItem as PopupAdRow)?.FilePath;
            // The current filter text goes to the host, and a null Text is passed as an empty
            // string.
            var rows = _host.GetPopupAdRows(AdsFilterBox.Text ?? string.Empty);
            AdsList.ItemsSource = rows;
            // If the old path is not among the new rows, for example because the filter now hides
            // it or it was removed, FirstOrDefault gives null and the selection is cleared.
            AdsList.SelectedItem = rows.FirstOrDefault(r => string.Equals(r.FilePath, selected, StringComparison.OrdinalIgnoreCase));
        }

        private void RefreshBlocks()
        {
            var selected = (BlocksList.SelectedItem as PopupBlockRow)?.Id;
            var rows = _host.GetPopupBlockRows();
            BlocksList.ItemsSource = rows;
            // A block that no longer exists, or no earlier selection, leaves nothing selected,
            // because a null Id never equals a row's Id.
            BlocksList.SelectedItem = rows.FirstOrDefault(r => r.Id == selected);
            // This is called directly because SelectionChanged does not fire when the same block
            // stays selected, and that block's items may have changed.
            RefreshBlockItems();
        }

        private void RefreshBlockItems()
        {
            // With no block selected the list gets an empty array rather than null, so the old
            // items disappear.
            BlockItemsList.ItemsSource = BlocksList.SelectedItem is PopupBlockRow block
                ? _host.GetPopupBlockItemRows(block.Id)
                : Array.Empty<PopupBlockItemRow>();
        }

        /// <summary>
        /// Each keystroke in the filter asks the host for a new set of rows.
        /// </summary>
        private void AdsFilterBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshAds();

        private void BlocksList_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshBlockItems();

        /// <summary>Runs an action on the selected ad's path; nothing happens without a selection.</summary>
        private void WithAd(Action<string> action)
        {
            if (AdsList.SelectedItem is not PopupAdRow row) return;
            action(row.FilePath);
            // The refresh runs after every action so that the host's changes show at once.
            RefreshAllData();
        }

        private void WithBlock(Action<Guid> action)
        {
            if (BlocksList.SelectedItem is not PopupBlockRow row) return;
            action(row.Id);
            RefreshAllData();
        }

        private void AdsAddFiles_Click(object sender, RoutedEventArgs e) { _host.WorkspaceAddAdFiles(); RefreshAllData(); }
        private void AdsAddFolder_Click(object sender, RoutedEventArgs e) { _host.WorkspaceAddAdFolder(); RefreshAllData(); }

        private void AdsRemove_Click(object sender, RoutedEventArgs e)
        {
            if (AdsList.SelectedItem is not PopupAdRow row) return;
            // The dialog's default result is None, so the ad is removed only after an explicit
            // Yes.
            if (OasDialog.Show(this,
                    LanguageManager.F("Ukloniti reklamu \"{0}\" iz liste reklama?\n\nUklanja se i iz svih blokova i njen sopstveni tajmer. Zapis kampanje i istorija emitovanja ostaju u ARHIVI.", row.DisplayName),
                    T("Ukloni reklamu"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            // WithAd reads the selected row again; it is still the row that was confirmed above.
            WithAd(_host.WorkspaceRemoveAd);
        }

        private void AdsPlayNow_Click(object sender, RoutedEventArgs e) => WithAd(_host.WorkspaceAdPlayNow);
        private void AdsPlayAfter_Click(object sender, RoutedEventArgs e) => WithAd(_host.WorkspaceAdPlayAfter);
        private void AdsPlayNowDucking_Click(object sender, RoutedEventArgs e) => WithAd(_host.WorkspaceAdPlayNowDucking);
        private void AdsPlayAfterDucking_Click(object sender, RoutedEventArgs e) => WithAd(_host.WorkspaceAdPlayAfterDucking);
        private void AdsSchedule_Click(object sender, RoutedEventArgs e) => WithAd(_host.WorkspaceAdSchedule);
        private void AdsSuspend_Click(object sender, RoutedEventArgs e) => WithAd(_host.WorkspaceAdToggleSuspend);

        private void AdsList_Drop(object sender, DragEventArgs e)
        {
            // A drop that carries no file list, or an empty one, is ignored and nothing is
            // refreshed.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
            _host.WorkspaceAdsDrop(paths);
            RefreshAllData();
        }

        private void BlockPlayNow_Click(object sender, RoutedEventArgs e) => WithBlock(_host.WorkspaceBlockPlayNow);
        private void BlockPlayAfter_Click(object sender, RoutedEventArgs e) => WithBlock(_host.WorkspaceBlockPlayAfter);
        private void BlockPlayNowDucking_Click(object sender, RoutedEventArgs e) => WithBlock(_host.WorkspaceBlockPlayNowDucking);
        private void BlockPlayAfterDucking_Click(object sender, RoutedEventArgs e) => WithBlock(_host.WorkspaceBlockPlayAfterDucking);
        private void BlockSchedule_Click(object sender, RoutedEventArgs e) => WithBlock(_host.WorkspaceBlockSchedule);

        private void BlockRemove_Click(object sender, RoutedEventArgs e)
        {
            if (BlocksList.SelectedItem is not PopupBlockRow row) return;
            // Only a Yes deletes the block; any other answer leaves the list unchanged.
            if (OasDialog.Show(this, LanguageManager.F("Obrisati reklamni blok \"{0}\"?", row.Name),
                    T("Obriši blok"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            WithBlock(_host.WorkspaceDeleteBlock);
        }
    }
}
