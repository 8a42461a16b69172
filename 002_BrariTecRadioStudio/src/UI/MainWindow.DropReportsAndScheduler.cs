/*
 * Handles the main window's drag-and-drop into the playlists and ads list, the single reports
 * window, scheduler entry editing, the settings dialog and a broadcast-activity check. A playlist
 * drop is either an internal move, whose data carries a track path and a source side, or a file
 * drop. Either way the target position comes from hit-testing the list row under the cursor, and
 * the list services are changed before the lists are refreshed. For the scheduler, the picker
 * handlers set the shared _schedulerSourcePath and _schedulerSourceType fields, which
 * SchedulerAdd_Click later reads to build a ScheduledItem. The remove, toggle and suspend handlers
 * map the selected row back to an item by re-sorting the service's items. Saving settings replaces
 * _settings and then re-applies every dependent part of the UI in order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BrariTecRadioStudio.Controllers;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using NAudio.Wave;
namespace BrariTecRadioStudio.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Records the list's side only while the list holds keyboard focus, so selection changes
        /// made while focus is elsewhere, such as from code, leave _lastFocusedListSide unchanged.
        /// </summary>
        private void PlaylistList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The `is var side` pattern always matches, so the HasValue test alone decides whether
            // the sender is a known playlist list.
            if (SideOf(sender) is var side && side.HasValue && ((ListBox)sender).IsKeyboardFocusWithin)
            {
                _lastFocusedListSide = side.Value;
            }
        }

        /// <summary>
        /// GotFocus bubbles up from any element inside the list, so focusing a row also marks this
        /// side as the last one used.
        /// </summary>
        private void PlaylistList_GotFocus(object sender, RoutedEventArgs e)
        {
            if (SideOf(sender) is var side && side.HasValue)
            {
                _lastFocusedListSide = side.Value;
            }
        }
        private void PlaylistList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var side = SideOf(sender);
            if (!side.HasValue) return;
            // A double click on empty space or on the scrollbar finds no ListBoxItem container and
            // is ignored, so only a double click on a row loads a track.
            if (ItemsControl.ContainerFromElement((ListBox)sender, e.OriginalSource as DependencyObject) is not ListBoxItem) return;
            SafeUiAction(() => LoadTrackToA(SelectedTrackIn(side.Value), true, true, false, side), T("Greška pri puštanju liste") + " " + SideName(side.Value));
        }

        /// <summary>
        /// Auto-scroll runs first for any drag, whatever its data. The effect is then Move for an
        /// internal playlist track, Copy for files and None otherwise. Handled is set so the
        /// ListBox cannot override the chosen effect.
        /// </summary>
        private void PlaylistList_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (sender is ListBox lb)
            {
                _playlistDragDropController.AutoScrollPlaylistDuringDrag(lb, e.GetPosition(lb));
            }

            // This format name must match the one HandlePlaylistInternalDrop reads, together with
            // the companion "BrariTecStudioPlaylistSource" entry that carries the side.
            if (e.Data.GetDataPresent("BrariTecStudioPlaylistTrack"))
            {
                e.Effects = DragDropEffects.Move;
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void PlaylistList_Drop(object sender, DragEventArgs e)
        {
            if (SideOf(sender) is var side && side.HasValue)
                HandlePlaylistDrop(sender, e, side.Value);
        }

        private void AdsList_Drop(object sender, DragEventArgs e)
        {
            // The ads list accepts only file drops, and a drop with an empty path array is
            // ignored.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
            PopupAdsHandleDrop(paths);
        }

        private void PopupAdsHandleDrop(IEnumerable<string> paths)
        {
            // AddDroppedPaths reports whether anything was added. The ads view is refreshed and
            // other ads windows are notified only in that case; otherwise just a status line is
            // written.
            if (_adsService.AddDroppedPaths(paths))
            {
                RefreshAds();
                NotifyAdsWindows();
                AppendStatus(T("Prevučeni fajlovi/folderi dodati u reklame."));
            }
            else
            {
                AppendStatus(T("Nije dodat nijedan podržan fajl u reklame."));
            }
        }

        private void HandlePlaylistDrop(object sender, DragEventArgs e, AirSide side)
        {
            var targetService = ListService(side);
            var sideName = SideName(side);

            // The internal format is checked before the file format, so a drag that carries both
            // is handled as a move between or within the lists.
            if (e.Data.GetDataPresent("BrariTecStudioPlaylistTrack") && sender is ListBox targetList)
            {
                HandlePlaylistInternalDrop(e, targetList, side);
                return;
            }

            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;

            // Falls back to appending at the end when the sender is not a ListBox and no drop
            // position can be measured.
            var insertIndex = targetService.Count;
            if (sender is ListBox lb)
            {
                insertIndex = GetPlaylistDropInsertIndex(lb, e.GetPosition(lb));
            }
            // When InsertDroppedPaths returns false, no supported file was found and the playlists
            // are not refreshed.
            if (targetService.InsertDroppedPaths(insertIndex, paths))
            {
                RefreshPlaylists(false, true);
                AppendStatus(T("Prevučeni fajlovi ubačeni u listu") + " " + sideName + ".");
            }
            else
            {
                AppendStatus(T("Nije dodat nijedan podržan fajl u listu") + " " + sideName + ".");
            }
        }

        private void HandlePlaylistInternalDrop(DragEventArgs e, ListBox targetList, AirSide targetSide)
        {
            try
            {
                // The dragged track is identified by its file path rather than by a row index. Its
                // current position is looked up again in the source service, and the drop is
                // abandoned if that path is no longer in the list.
                var draggedPath = e.Data.GetData("BrariTecStudioPlaylistTrack") as string;
                var sourceSideText = e.Data.GetData("BrariTecStudioPlaylistSource") as string;

                if (string.IsNullOrWhiteSpace(draggedPath) || string.IsNullOrWhiteSpace(sourceSideText)) return;

                // Only the text "B", in any letter case, selects side B; any other non-blank value
                // is treated as side A.
                var sourceSide = string.Equals(sourceSideText, "B", StringComparison.OrdinalIgnoreCase) ? AirSide.B : AirSide.A;
                var sourceService = ListService(sourceSide);
                var targetService = ListService(targetSide);

                var fromIndex = AirListController.IndexOf(sourceService.Tracks, draggedPath);
                if (fromIndex < 0) return;

                // The insert index is measured against the target list as it is before any change,
                // and is in the target service's own track order.
                var toIndex = GetPlaylistDropInsertIndex(targetList, e.GetPosition(targetList));

                if (sourceSide == targetSide)
                {
                    // Within one list the service does the reordering itself. A false result means
                    // nothing moved, and the list is then neither refreshed nor reselected.
                    if (sourceService.MoveToIndex(fromIndex, toIndex))
                    {
                        RefreshPlaylists(false, true);
                        SelectTrackIn(targetSide, draggedPath, false);
                        AppendStatus(T("Stavka premeštena u listi") + " " + SideName(targetSide) + ".");
                    }
                }
                else
                {
                    // Across lists the track is inserted into the target first and removed from
                    // the source only after the insert succeeds, so a rejected insert leaves the
                    // track where it was. fromIndex still points at the track, because only the
                    // other list has changed.
                    if (targetService.Insert(toIndex, draggedPath))
                    {
                        sourceService.RemoveAt(fromIndex);
                        RefreshPlaylists(false, true);
                        SelectTrackIn(targetSide, draggedPath, false);
                        AppendStatus($"{T("Prevučeno mišem: lista")} {SideName(sourceSide)} → {T("lista")} {SideName(targetSide)}.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported in the status line rather than rethrown, so a
                // failed drop does not escape the drag-and-drop event.
                AppLogger.Error("Greška pri internom prevlačenju stavke u plejlisti.", ex);
                AppendStatus(T("Prevlačenje stavke nije uspelo."));
            }
        }

        /// <summary>
        /// Returns the position at which a drop should insert. A point over no row gives the list's
        /// item count, which means append. Otherwise the row's display index is turned into the
        /// matching index in the side's service Tracks by file path, and the half of the row under
        /// the point decides before or after.
        /// </summary>
        private int GetPlaylistDropInsertIndex(ListBox listBox, Point point)
        {
            if (PlaylistDragDropController.FindAncestor<ListBoxItem>(listBox.InputHitTest(point) as DependencyObject) is not ListBoxItem item)
                return listBox.Items.Count;

            var index = listBox.ItemContainerGenerator.IndexFromContainer(item);
            if (index < 0)
                return listBox.Items.Count;

            // The row index in the ListBox is replaced by the track's index in the service's
            // Tracks when the path is found there. Otherwise the display index is kept.
            if (SideOf(listBox) is var side && side is not null)
            {
                if (listBox.Items[index] is PlaylistListRow row)
                {
                    var logicalIndex = AirListController.IndexOf(ListService(side.Value).Tracks, row.FilePath);
                    if (logicalIndex >= 0)
                    {
                        index = logicalIndex;
                    }
                }
            }

            // Example: a row whose top is at Y=40 with height 20 has its middle at 50. A drop at
            // Y=55 inserts after that row (index + 1), and a drop at Y=45 inserts before it.
            var itemPoint = item.TranslatePoint(new Point(0, 0), listBox);
            var middle = itemPoint.Y + (item.ActualHeight / 2.0);

            return point.Y > middle ? index + 1 : index;
        }

        internal string ReportsDirectory => _broadcastReportService.ReportsDirectory;
        /// <summary>
        /// Yields an empty string instead of null when no radio name is set.
        /// </summary>
        internal string StationName => _settings.RadioName ?? string.Empty;

        private void OpenReports_Click(object sender, RoutedEventArgs e)
        {
            SafeUiAction(() => OpenReportsWindow(false), T("Greška pri otvaranju izveštaja"));
        }

        /// <summary>
        /// Keeps at most one reports window. If it is already open, a non-music request switches it
        /// to the ads view for the client, which may be null, and restores and activates it. The
        /// music flag only takes effect when a new window is created.
        /// </summary>
        internal void OpenReportsWindow(bool music, string? client = null)
        {
            if (_reportsWindow is not null)
            {
                if (!music) _reportsWindow.ShowAdsFor(client);
                if (_reportsWindow.WindowState == System.Windows.WindowState.Minimized) _reportsWindow.WindowState = System.Windows.WindowState.Normal;
                _reportsWindow.Activate();
                return;
            }
            _reportsWindow = new ReportsWindow(this, music, client);
            // Clearing the field on Closed lets the next call create a fresh window instead of
            // activating a closed one.
            _reportsWindow.Closed += (_, _) => _reportsWindow = null;
            _reportsWindow.Show();
        }

        private void CloseReportsWindow()
        {
            // Exceptions while closing are swallowed, so this can be called during shutdown
            // without interrupting it.
            try { _reportsWindow?.Close(); } catch { }
        }
        private void RefreshSchedulerActionOptions()
        {
            // The key is read before ItemsSource is replaced, because the new option list would
            // otherwise lose the current selection. It is then matched without regard to letter
            // case, and the selection falls back to the first option when no key matches.
            var selectedKey = GetSelectedSchedulerActionKey();
            SchedulerActionBox.ItemsSource = SchedulerActionKeys.Select(key => new SchedulerActionOption(key)).ToList();
            var selectedIndex = Array.FindIndex(SchedulerActionKeys, key => string.Equals(key, selectedKey, StringComparison.OrdinalIgnoreCase));
            SchedulerActionBox.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        }

        private string GetSelectedSchedulerActionKey()
        {
            // Accepts either a SchedulerActionOption or any other item through its ToString. With
            // no box or no selection it returns the default key "Odmah - prekid programa".
            return SchedulerActionBox?.SelectedItem is SchedulerActionOption option
                ? option.Key
                : SchedulerActionBox?.SelectedItem?.ToString() ?? "Odmah - prekid programa";
        }

        private void SchedulerAdd_Click(object sender, RoutedEventArgs e)
        {
            // A source must first be set by one of the block, file, folder or library handlers,
            // all of which write _schedulerSourcePath and _schedulerSourceType.
            if (string.IsNullOrWhiteSpace(_schedulerSourcePath))
            {
                AppendStatus(LanguageManager.T("Scheduler: prvo odaberi fajl, folder ili stavku iz biblioteke."));
                return;
            }

            if (!TryReadSchedulerTime(out var parsedTime))
            {
                AppendStatus(LanguageManager.T("Vreme mora biti u formatu HH:mm:ss ili mm:ss za satni režim."));
                return;
            }

            // The radio buttons are checked in the order "Jednom", "Dnevno", "Satno"; with none
            // checked the mode is "Isključen".
            var mode = SchedulerModeOnce.IsChecked == true ? "Jednom" : SchedulerModeDaily.IsChecked == true ? "Dnevno" : SchedulerModeHourly.IsChecked == true ? "Satno" : "Isključen";
            if (mode == "Jednom" && SchedulerDatePicker.SelectedDate == null)
            {
                AppendStatus(LanguageManager.T("Izaberi datum za jednokratno emitovanje."));
                return;
            }

            // "Isključen" is stored as mode "Jednom" with Enabled false. A folder is named by its
            // last path segment, and other sources by their file name without extension. In
            // "Satno" mode TimeOfDay keeps only minutes and seconds, so an entry of 14:30:15 is
            // stored as 00:30:15. RunAt is the picked date, or today, plus the full parsed time.
            var item = new ScheduledItem
            {
                Name = _schedulerSourceType == "Folder" ? Path.GetFileName(_schedulerSourcePath) : Path.GetFileNameWithoutExtension(_schedulerSourcePath),
                FilePath = _schedulerSourcePath,
                SourceType = _schedulerSourceType,
                Action = GetSelectedSchedulerActionKey(),
                Mode = mode == "Isključen" ? "Jednom" : mode,
                Enabled = mode != "Isključen",
                Suspended = SchedulerSuspendBox.IsChecked == true,
                MaskAsOverlay = SchedulerMaskBox.IsChecked == true,
                TimeOfDay = mode == "Satno" ? new TimeSpan(0, parsedTime.Minutes, parsedTime.Seconds) : parsedTime,
                RunAt = (SchedulerDatePicker.SelectedDate ?? DateTime.Today).Date + parsedTime,
                Days = GetSelectedDays(),
                Hours = GetSelectedHours()
            };

            _schedulerService.Add(item);
            RefreshScheduler();
            AppendStatus($"{LanguageManager.T("Scheduler dodat:")} {item.Name} | {item.Mode} | {item.Action}");
        }

        private void SchedulerUseBlock_Click(object sender, RoutedEventArgs e)
        {
            var block = SelectedBlock();
            if (block is null)
            {
                AppendStatus(LanguageManager.T("Izaberi reklamni blok koji želiš da scheduler emituje."));
                return;
            }

            // For a block source the block's Id text is kept in the path field, and the "Blok"
            // type marks how that value is meant.
            _schedulerSourcePath = block.Id.ToString();
            _schedulerSourceType = "Blok";
            SchedulerSourceBox.Text = block.DisplayName;
            SchedulerSourceTypeText.Text = LanguageManager.T("Izvor: reklamni blok");
            AppendStatus(LanguageManager.T("Scheduler izvor postavljen na blok:") + " " + block.DisplayName);
        }

        private void SchedulerPickFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = LanguageManager.FileFilter("Audio fajlovi|*.mp3;*.wav;*.flac;*.aac;*.wma|Svi fajlovi|*.*"),
                Multiselect = false
            };
            // Only a confirmed dialog changes the source; cancelling keeps any previously chosen
            // source.
            if (dialog.ShowDialog() == true)
            {
                _schedulerSourcePath = dialog.FileName;
                _schedulerSourceType = "Fajl";
                SchedulerSourceBox.Text = _schedulerSourcePath;
                SchedulerSourceTypeText.Text = LanguageManager.T("Izvor: fajl");
                AppendStatus(LanguageManager.T("Scheduler izvor postavljen na fajl:") + " " + Path.GetFileName(dialog.FileName));
            }
        }

        private void SchedulerPickFolder_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _schedulerSourcePath = dialog.SelectedPath;
                _schedulerSourceType = "Folder";
                SchedulerSourceBox.Text = _schedulerSourcePath;
                SchedulerSourceTypeText.Text = LanguageManager.T("Izvor: folder");
                AppendStatus(LanguageManager.T("Scheduler izvor postavljen na folder:") + " " + dialog.SelectedPath);
            }
        }

        /// <summary>
        /// A library pick is stored with source type "Fajl", the same as a file chosen through the
        /// dialog, using the track's file path.
        /// </summary>
        private void SchedulerUseLibrary_Click(object sender, RoutedEventArgs e)
        {
            var track = SelectedLibraryTrack();
            if (track is null)
            {
                AppendStatus(LanguageManager.T("U biblioteci nije odabrana stavka."));
                return;
            }
            _schedulerSourcePath = track.FilePath;
            _schedulerSourceType = "Fajl";
            SchedulerSourceBox.Text = _schedulerSourcePath;
            SchedulerSourceTypeText.Text = LanguageManager.T("Izvor: biblioteka / fajl");
            AppendStatus(LanguageManager.T("Scheduler izvor preuzet iz biblioteke:") + " " + track.Title);
        }

        private bool TryReadSchedulerTime(out TimeSpan time)
        {
            // A full TimeSpan string below one day is tried first, except for a two-part value in
            // hourly mode. A two-part value falls through to here in hourly mode or when the
            // TimeSpan parse fails, and it is read as minutes and seconds, each 0 to 59.
            var parts = (SchedulerTimeBox.Text ?? string.Empty).Split(':');
            if (!(SchedulerModeHourly.IsChecked == true && parts.Length == 2) && TimeSpan.TryParse(SchedulerTimeBox.Text, out time) && time < TimeSpan.FromDays(1)) return true;
            // Example: in "Satno" mode "5:07" becomes 5 minutes 7 seconds. In other modes the same
            // text is taken by the TimeSpan parse as 5 hours 7 minutes.
            if (parts.Length == 2 && int.TryParse(parts[0], out var min) && int.TryParse(parts[1], out var sec) && min is >= 0 and < 60 && sec is >= 0 and < 60)
            {
                time = new TimeSpan(0, min, sec);
                return true;
            }
            time = TimeSpan.Zero;
            return false;
        }

        /// <summary>
        /// Seven flags with Monday at index 0 and Sunday at index 6, which is not the order of
        /// DayOfWeek, where Sunday is 0.
        /// </summary>
        private bool[] GetSelectedDays() => new[]
        {
            DayMon.IsChecked == true, DayTue.IsChecked == true, DayWed.IsChecked == true,
            DayThu.IsChecked == true, DayFri.IsChecked == true, DaySat.IsChecked == true,
            DaySun.IsChecked == true
        };

        /// <summary>
        /// Twenty-four flags whose index equals the hour of the day, 0 to 23.
        /// </summary>
        private bool[] GetSelectedHours() => new[]
        {
            Hour00.IsChecked == true, Hour01.IsChecked == true, Hour02.IsChecked == true,
            Hour03.IsChecked == true, Hour04.IsChecked == true, Hour05.IsChecked == true,
            Hour06.IsChecked == true, Hour07.IsChecked == true, Hour08.IsChecked == true,
            Hour09.IsChecked == true, Hour10.IsChecked == true, Hour11.IsChecked == true,
            Hour12.IsChecked == true, Hour13.IsChecked == true, Hour14.IsChecked == true,
            Hour15.IsChecked == true, Hour16.IsChecked == true, Hour17.IsChecked == true,
            Hour18.IsChecked == true, Hour19.IsChecked == true, Hour20.IsChecked == true,
            Hour21.IsChecked == true, Hour22.IsChecked == true, Hour23.IsChecked == true
        };

        private void SchedulerRemove_Click(object sender, RoutedEventArgs e)
        {
            // The selected row is mapped to an item by rebuilding the ordering by Mode and then
            // RunAt, so SchedulerList must show the items in that same order for the index to
            // point at the right item.
            if (SchedulerList.SelectedIndex < 0 || SchedulerList.SelectedIndex >= _schedulerService.Items.Count) return;
            var item = _schedulerService.Items.OrderBy(x => x.Mode).ThenBy(x => x.RunAt).ToList()[SchedulerList.SelectedIndex];
            if (_schedulerService.Remove(item.Id)) { RefreshScheduler(); AppendStatus(LanguageManager.T("Obrisano iz schedulera:") + " " + item.Name); }
        }

        private void SchedulerToggle_Click(object sender, RoutedEventArgs e)
        {
            if (SchedulerList.SelectedIndex < 0 || SchedulerList.SelectedIndex >= _schedulerService.Items.Count) return;
            // Uses the same row-to-item mapping as removal; the list is refreshed only when the
            // service reports that the toggle took effect.
            var item = _schedulerService.Items.OrderBy(x => x.Mode).ThenBy(x => x.RunAt).ToList()[SchedulerList.SelectedIndex];
            if (_schedulerService.Toggle(item.Id)) { RefreshScheduler(); AppendStatus(LanguageManager.T("Promenjen status schedulera:") + " " + item.Name); }
        }

        private void SchedulerSuspend_Click(object sender, RoutedEventArgs e)
        {
            if (SchedulerList.SelectedIndex < 0 || SchedulerList.SelectedIndex >= _schedulerService.Items.Count) return;
            // Same mapping again, here switching the item's suspended state through the service.
            var item = _schedulerService.Items.OrderBy(x => x.Mode).ThenBy(x => x.RunAt).ToList()[SchedulerList.SelectedIndex];
            if (_schedulerService.ToggleSuspend(item.Id)) { RefreshScheduler(); AppendStatus(LanguageManager.T("Promenjen suspend status schedulera:") + " " + item.Name); }
        }

        private void OpenTimeSettings_Click(object sender, RoutedEventArgs e)
        {
            // The section name is used once: OpenSettings_Click passes it to the dialog and clears
            // it.
            _settingsInitialSection = "TimeSection";
            OpenSettings_Click(sender, e);
        }

        private void PreviewTimeAnnouncement_Click(object sender, RoutedEventArgs e)
        {
            PreviewTimeAnnouncement();
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            SafeUiAction(() =>
            {
                // The currently selected device names are passed so the dialog can show them; an
                // empty selection is passed as an empty string.
                var c = ((CueDeviceBox.SelectedItem)?.ToString() ?? string.Empty);
                var m = ((MainDeviceBox.SelectedItem)?.ToString() ?? string.Empty);
                var window = new SettingsWindow(_settings, c, m) { Owner = this };
                if (!string.IsNullOrEmpty(_settingsInitialSection)) window.SelectSection(_settingsInitialSection);
                // The section is cleared even when the dialog is cancelled, so a later plain open
                // starts at the default section.
                _settingsInitialSection = null;
                if (window.ShowDialog() == true)
                {
                    // Device indices are taken from the main window's combo boxes, not from the
                    // dialog's result, and overwrite whatever indices the returned settings carry.
                    int mIdx = MainDeviceBox.SelectedIndex;
                    int cIdx = CueDeviceBox.SelectedIndex;
                    // The old auto-start value is captured before _settings is replaced, so
                    // ApplyAutoStartChoice can compare it with the new one.
                    bool previousAutoStart = _settings.AutoStartWithWindows;
                    _settings = window.Settings;
                    _settings.MainDeviceIndex = mIdx;
                    _settings.CueDeviceIndex = cIdx;
                    // The new settings are saved before the apply steps run. Each later step reads
                    // _settings, which already holds the new values.
                    _settingsService.Save(_settings);
                    AppLogger.Info($"Podešavanja sačuvana | micDucking={_settings.MusicVolumeDuringMicPercent}% | duckFade={_settings.DuckingFadeMilliseconds}ms | pcMic={_settings.PcMicMode} | ptt={_settings.AllowMicPtt}");
                    RefreshLicenseStateFromCache();
                    BeginLicenseValidation(false);
                    ApplySettingsToUi();
                    ApplyShuffleSettingsToController();
                    UpdateShuffleUiState();
                    AutoTimeToggle.IsChecked = _settings.AutoTimeAnnouncementEnabled;
                    QueueSilenceTrimAnalysis();
                    ApplyArtworkSettings();
                    ApplyAirSafetySettings();
                    ApplyAutoStartChoice(previousAutoStart, _settings.AutoStartWithWindows);
                    // The language is loaded and applied to this window before the scheduler
                    // options, child windows and code texts are refreshed, so those refreshes pick
                    // up the new language.
                    LanguageManager.LoadByLanguage(_settings.Language);
                    LanguageManager.ApplyTo(this);
                    RefreshSchedulerActionOptions();
                    ApplyLanguageToOpenChildWindows();
                    RefreshRuntimeTextsForLanguageChange();
                    RefreshCodeTextsForLanguageChange();
                    RefreshCartwall();
                    PersistState();
                    AppendStatus(LanguageManager.T("SETTINGS_SAVED"));
                }
            }, "Greška pri otvaranju podešavanja");
        }
        private void ApplyLanguageToOpenChildWindows()
        {
            // Each child window is updated in its own try block, so a failure in one does not stop
            // the others. Windows that are not open are skipped.
            try { _adsBlocksWindow?.ApplyLanguage(); } catch { }
            try { _streamingEncoderWindow?.ApplyLanguage(); } catch { }
            try { if (_cuePlayerWindow is not null) LanguageManager.ApplyTo(_cuePlayerWindow); } catch { }
            try { _reportsWindow?.ApplyLanguage(); } catch { }
        }

        private void WebsiteLink_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A built-in address is used when WebsiteUrl is blank. UseShellExecute hands the
            // address to the shell, which opens it in the default browser.
            SafeUiAction(() => Process.Start(new ProcessStartInfo(string.IsNullOrWhiteSpace(_settings.WebsiteUrl) ? "https://station-home.example" : _settings.WebsiteUrl) { UseShellExecute = true }), "Greška pri otvaranju web prezentacije");
        }

        private bool IsBroadcastActive()
        {
            // If reading any of the states throws, broadcasting is reported as active, so the
            // caller leans toward treating the station as braritec.
            try { return _playbackService.IsTrackAPlaying || _streamingService.IsStreaming || _streamingService.IsConnecting || _streamingService.HasActiveEncoderSession || _micService.IsActive; }
            catch { return true; }
        }
    }
}
