/*
 * This part of the main window does several jobs. It checks the PC clock against an SNTP server
 * and raises an operator alert when the drift is too large. It sends test notifications and shows
 * album artwork on the two decks. It writes the broadcast log for main and overlay items,
 * refreshes the ad-block and cartwall views, runs the cue (preview) window, and builds the spoken
 * time announcement. Artwork state is shared through _artworkShownPath: ApplyDeckArtwork writes
 * it, the ArtworkReady handler clears it, and a "?" prefix marks a path already known to have no
 * image. The cue window is created once by EnsureCuePlayerWindow, and every control in it drives
 * playback deck B. RequestCueWaveform computes waveform peaks off the UI thread and posts the
 * result back through the Dispatcher.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Operations;
using Forms = System.Windows.Forms;

namespace BrariTecRadioStudio.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A second call made while a check is still pending does not start another SNTP query; it
        /// returns the last text. The _clockCheckRunning flag is cleared in the finally block on
        /// every exit path.
        /// </summary>
        internal async Task<string> CheckClockNowAsync()
        {
            if (_clockCheckRunning)
                return LastClockCheckText;
            _clockCheckRunning = true;
            try
            {
                var r = await SntpClock.CheckAsync();
                // A failed query moves _nextClockCheckUtc 30 minutes ahead and returns the
                // localized failure text with the server message.
                if (!r.Ok)
                {
                    AppLogger.Info($"CLOCK | provera nije uspela: {r.Message}");
                    LastClockCheckText = LanguageManager.F("Provera nije uspela (nema interneta ili je UDP 123 blokiran): {0}", r.Message);
                    _nextClockCheckUtc = DateTime.UtcNow.AddMinutes(30);
                    return LastClockCheckText;
                }
                var offset = r.Offset;
                var abs = Math.Abs(offset.TotalSeconds);
                // A positive offset picks "kasni" and a zero or negative offset picks "žuri". For
                // example, an offset of +2.34 s is shown as "kasni 2.3 s", because abs is
                // formatted with one decimal.
                var naKasni = offset > TimeSpan.Zero ? LanguageManager.T("kasni") : LanguageManager.T("žuri");
                LastClockCheckText = LanguageManager.F("{0}: sat računara {1} {2} s ({3}).",
                    DateTime.Now.ToString("HH:mm"), naKasni, abs.ToString("0.0"), r.Server);
                AppLogger.Info($"CLOCK | offset={offset.TotalMilliseconds:0} ms | server={r.Server}");
                // Duration() makes the tolerance test symmetric. Drift beyond ClockTolerance in
                // either direction raises the warning with a button that opens Windows date
                // settings and also sends it through _notifier; drift inside the tolerance clears
                // any earlier clock alert.
                if (offset.Duration() > ClockTolerance)
                {
                    var msg = LanguageManager.F("Sat računara {0} {1} s. Tačno vreme i scheduler rade po satu računara — uskladi sat u Windows-u.",
                        naKasni, abs.ToString("0.0"));
                    ShowOperatorAlert(ClockAlertKey, OperatorAlertLevel.Warning, msg,
                        LanguageManager.T("Datum i vreme"), OpenWindowsDateTimeSettings);
                    _notifier.Notify("clock", msg);
                }
                else
                {
                    ClearOperatorAlert(ClockAlertKey);
                }
                return LastClockCheckText;
            }
            catch (Exception ex)
            {
                // An exception is reported only as its message text; no alert is changed.
                LastClockCheckText = ex.Message;
                return LastClockCheckText;
            }
            finally
            {
                _clockCheckRunning = false;
            }
        }

        private static void OpenWindowsDateTimeSettings()
        {
            // The settings page is opened through the shell URI, and any failure to launch it is
            // ignored.
            try { Process.Start(new ProcessStartInfo("ms-settings:dateandtime") { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>Pošalji probnu poruku na Telegram.</summary>
        internal async Task<NotifyResult> SendTelegramTestAsync(string token, string chatId)
        {
            // A blank token falls back to the saved bot token, and a typed token is trimmed. A
            // null result is passed on as an empty string.
            var effectiveToken = string.IsNullOrWhiteSpace(token) ? _settings.TelegramBotToken : token.Trim();
            // A separate OperatorNotifier is built for the test, so the message goes to the given
            // chat id with the current station name.
            var notifier = new OperatorNotifier { StationName = _settings.RadioName ?? string.Empty };
            var r = await notifier.SendAsync(effectiveToken ?? string.Empty, chatId,
                notifier.Compose(LanguageManager.T("Probna poruka: obaveštenja iz BrariTec Studio programa rade.")));
            AppLogger.Info("TELEGRAM | probna poruka: " + (r.Ok ? "poslata" : "nije poslata: " + r.Message));
            return r;
        }

        /// <summary>Pošalji probnu poruku na ntfy.</summary>
        internal async Task<NotifyResult> SendNtfyTestAsync(string server, string topic)
        {
            // A blank RadioName is replaced by a fixed station name, and the topic is trimmed,
            // with null treated as empty.
            var station = string.IsNullOrWhiteSpace(_settings.RadioName) ? "BrariTec Studio" : _settings.RadioName.Trim();
            var r = await NtfyNotifier.SendAsync(server, (topic ?? string.Empty).Trim(), station,
                LanguageManager.T("Probna poruka: obaveštenja iz BrariTec Studio programa rade."), 3, "white_check_mark");
            AppLogger.Info("NTFY | probna poruka: " + (r.Ok ? "poslata" : "nije poslata: " + r.Message));
            return r;
        }

        /// <summary>Pronađi chat_id za Telegram bota.</summary>
        internal Task<NotifyResult> FindTelegramChatIdAsync(string token)
        {
            // This uses the same token fallback as the Telegram test before asking for the chat
            // id.
            var effectiveToken = string.IsNullOrWhiteSpace(token) ? _settings.TelegramBotToken : token.Trim();
            return OperatorNotifier.FindChatIdAsync(effectiveToken ?? string.Empty);
        }

        private void InitializeArtwork()
        {
            ApplyArtworkSettings();
            // ArtworkReady is marshalled to the UI thread at Background priority. TrimStart('?')
            // lets the incoming path match both a shown image and a remembered miss, so either
            // kind of entry is cleared and UpdateDecks rebuilds that deck.
            _artwork.ArtworkReady += path => Dispatcher.BeginInvoke(new Action(() =>
            {
                // Slika je stigla: resetuj prikazanu putanju da je UpdateDecks ponovo učita.
                foreach (var side in new[] { AirSide.A, AirSide.B })
                    if (string.Equals(_artworkShownPath[side].TrimStart('?'), path, StringComparison.OrdinalIgnoreCase))
                        _artworkShownPath[side] = string.Empty;
                SafeStudioView(UpdateDecks);
            }), DispatcherPriority.Background);
            // The artwork service is disposed when the window closes.
            Closed += (_, _) => _artwork.Dispose();
        }

        private void ApplyArtworkSettings()
        {
            _artwork.WebLookupEnabled = _settings.ArtworkWebLookup;
        }

        /// <summary>UpdateDecks logika za jedan deck: pesma sa slikom prikazuje je,
        /// a ako slike nema traži je u pozadini; ostalo ide na vinjetu.</summary>
        private void ApplyDeckArtwork(DeckView d, string path, string displayName, bool isMusic)
        {
            // Uvek čuvaj PRAVU pozadinu deck-a (ne onu iz prethodnog poziva).
            _artDefaultBackground[d.Side] ??= d.Art.Background;
            // Non-music items get an empty songPath, so they skip the lookup and always end in the
            // placeholder branch.
            var songPath = isMusic ? (path ?? string.Empty) : string.Empty;
            ImageSource? image = null;
            if (songPath.Length > 0)
            {
                image = LoadArtworkImage(songPath);
                // Ništa lokalno → jednokratan upit u pozadini. "?" prefiks je memorisani negativ (uradi jednom);
                // TrackDisplayName razdvaja izvođača i naslov iz naziva.
                if (image == null && !string.Equals(_artworkShownPath[d.Side], "?" + songPath, StringComparison.OrdinalIgnoreCase))
                {
                    // The lookup is requested only on the first miss for a path. The else branch
                    // then stores "?" plus the path, and later calls skip the request until
                    // ArtworkReady clears that marker.
                    var guess = TrackDisplayName.From(displayName);
                    _artwork.Request(songPath, guess.Artist, guess.Title, true);
                }
            }

            if (image != null)
            {
                // A new ImageBrush is built only when the shown path changes, so repeated
                // UpdateDecks calls for the same song keep the existing brush.
                if (!string.Equals(_artworkShownPath[d.Side], songPath, StringComparison.OrdinalIgnoreCase))
                    d.Art.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                _artworkShownPath[d.Side] = songPath;
                SetVisible(d.ArtIcon, false);
                SetVisible(d.ArtGlyph, false);
                SetVisible(d.ArtLetter, false);
            }
            else
            {
                // This records a miss, for example "?D:\Music\song.mp3", or an empty string for
                // non-music items.
                _artworkShownPath[d.Side] = songPath.Length > 0 ? "?" + songPath : string.Empty;
                // ReferenceEquals restores the saved original brush only when a different one is
                // currently set.
                if (!ReferenceEquals(d.Art.Background, _artDefaultBackground[d.Side]))
                    d.Art.Background = _artDefaultBackground[d.Side];
                SetVisible(d.ArtLetter, true);
            }
        }

        /// <summary>Bitmap omota sa keširom (najviše 16 slika).
        /// Dekodira se za veličinu vinjete (manje RAM-a).</summary>
        private ImageSource? LoadArtworkImage(string audioPath)
        {
            // The cache is keyed by the audio path, not the image path.
            if (_artworkImages.TryGetValue(audioPath, out var cached))
                return cached;
            // A null from TryGet means no local image is known, and the caller falls back to the
            // placeholder.
            var imgPath = _artwork.TryGet(audioPath);
            if (imgPath is null)
                return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image at EndInit, so the file is not held open after
                // loading.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // The image is decoded at 220 px width, with the height scaled to keep the aspect
                // ratio, which keeps memory low for the small tile.
                bmp.DecodePixelWidth = 220;
                bmp.UriSource = new Uri(imgPath, UriKind.Absolute);
                bmp.EndInit();
                // Freezing the bitmap makes it read-only and usable from any thread.
                bmp.Freeze();
                _artworkImages[audioPath] = bmp;
                _artworkImageOrder.Enqueue(audioPath);
                // Eviction follows insertion order: the 17th insert dequeues and removes the
                // oldest path, and cache hits do not refresh an entry's position.
                while (_artworkImageOrder.Count > 16)
                    _artworkImages.Remove(_artworkImageOrder.Dequeue());
                return bmp;
            }
            catch (Exception ex)
            {
                // Only the file name and exception type are logged. The failure is not cached, so
                // the next call tries to decode the file again.
                AppLogger.Warn("ARTWORK | slika nije učitana: " + Path.GetFileName(imgPath) + " | " + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>Prethodnica za SLEDEĆU stavku playera: ako je naslovna stavka pesma,
        /// zatraži joj omot unapred dok tekuća pesma još svira.
        /// Throttle 10 s.</summary>
        private void PrefetchArtwork()
        {
            // This allows at most one prefetch per 10 seconds. The timestamp is set before the
            // lookup, so a call that finds no next track still starts a new window.
            if (DateTime.UtcNow - _artworkLastPrefetchUtc < TimeSpan.FromSeconds(10))
                return;
            _artworkLastPrefetchUtc = DateTime.UtcNow;
            var (next, _, _) = ResolveNextProgramTrack();
            // Only items whose type key is "MUZIKA" are prefetched.
            if (next == null || ItemTypeKey(next.FilePath) != "MUZIKA")
                return;
            var g = TrackDisplayName.From(next.DisplayName);
            _artwork.Request(next.FilePath, g.Artist, g.Title, false);
        }

        private void OpenAudioProcessor_Click(object sender, RoutedEventArgs e)
        {
            // The processor window is single-instance: while it is open, a click only activates
            // it.
            if (_audioProcessorWindow != null)
            {
                _audioProcessorWindow.Activate();
                return;
            }

            _audioProcessorWindow = new AudioProcessorWindow(_playbackService.MasterProcessor)
            {
                Owner = this
            };
            // Clearing the field on close lets the next click create a fresh window.
            _audioProcessorWindow.Closed += (_, _) => _audioProcessorWindow = null;
            _audioProcessorWindow.Show();
        }

        private void ReportMainBroadcastStart(PlaylistTrack track, string note = "")
        {
            // Each report helper catches service errors and logs a warning, so a broadcast-log
            // error does not propagate into the playback code that calls it.
            try
            {
                if (track == null || string.IsNullOrWhiteSpace(track.FilePath)) return;
                var type = ResolveMainBroadcastType(track.FilePath, track.DisplayName, note);
                // Block name and id are attached only while a temporary ad sequence is active.
                var ctx = _isTemporarySequenceActive ? _activeSequenceContext : null;
                _broadcastReportService.BeginMain(type, track.FilePath, track.DisplayName, note, ctx?.BlockName ?? string.Empty, ctx?.BlockId);
            }
            catch (Exception ex) { AppLogger.Warn("Evidencija emitovanja: greška pri početku glavne stavke: " + ex.Message); }
        }

        private void ReportMainBroadcastEnd(string note = "")
        {
            try { _broadcastReportService.EndMain(note); }
            catch (Exception ex) { AppLogger.Warn("Evidencija emitovanja: greška pri kraju glavne stavke: " + ex.Message); }
        }

        private void ReportOverlayBroadcastStart(string type, string path, string displayName, string note = "", AdSequenceContext? block = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                // A blank display name is replaced by the file name.
                _broadcastReportService.BeginOverlay(type, path, string.IsNullOrWhiteSpace(displayName) ? Path.GetFileName(path) : displayName, note, block?.BlockName ?? string.Empty, block?.BlockId);
            }
            catch (Exception ex) { AppLogger.Warn("Evidencija emitovanja: greška pri početku overlay stavke: " + ex.Message); }
        }

        private void ReportOverlayBroadcastEnd(string note = "")
        {
            try { _broadcastReportService.EndOverlay(note); }
            catch (Exception ex) { AppLogger.Warn("Evidencija emitovanja: greška pri kraju overlay stavke: " + ex.Message); }
        }

        private void ReportBroadcastShutdown()
        {
            try { _broadcastReportService.CloseAll("Aplikacija zatvorena"); }
            catch (Exception ex) { AppLogger.Warn("Evidencija emitovanja: greška pri zatvaranju izveštaja: " + ex.Message); }
        }

        private string ResolveMainBroadcastType(string path, string displayName, string note)
        {
            // The order of checks matters. A time announcement is logged as "VREME" even inside an
            // ad sequence, and every other item played during a temporary sequence is logged as
            // "REKLAMA", even if it is not in the ad library.
            if (IsTimeAnnouncement(path, displayName, note)) return "VREME";
            if (_isTemporarySequenceActive || IsKnownAdPath(path)) return "REKLAMA";
            return "MUZIKA";
        }

        private bool IsKnownAdPath(string path)
        {
            try
            {
                // A path is matched against the ad library and against every block's track list;
                // any exception during the search counts as "not an ad".
                return _adsService.Tracks.Any(t => SamePath(t.FilePath, path)) ||
                       _adBlockService.Blocks.Any(b => b.TrackPaths.Any(p => SamePath(p, path)));
            }
            catch { return false; }
        }

        private static bool IsTimeAnnouncement(string? path, string? displayName, string? note)
        {
            // Path, name and note are joined and lower-cased, and a marker found in any of them
            // counts. For example, "D:\Zvuci\tacnovreme_12.mp3" matches "tacnovreme".
            var s = ((path ?? string.Empty) + " " + (displayName ?? string.Empty) + " " + (note ?? string.Empty)).ToLowerInvariant();
            return s.Contains("tacnovreme") || s.Contains("tačno vreme") || s.Contains("tacno vreme") || s.Contains("vreme.mp3") || s.Contains("beep osnovni pre tacnog vremena");
        }

        private static bool SamePath(string? a, string? b)
        {
            // Blank input on either side returns false, so two empty paths are not treated as
            // equal.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try
            {
                // Both paths are made full, trailing separators are trimmed, and case is ignored.
                // "C:\Ads\" and "c:\ads" are therefore equal. If GetFullPath throws, the catch
                // compares the trimmed raw strings instead.
                return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
            catch { return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase); }
        }

        private void RefreshBlocks()
        {
            // The selected block id is captured before ItemsSource is replaced, so the same block
            // can be reselected in the new list.
            var current = SelectedBlock()?.Id;
            var all = _adBlockService.Blocks.ToList();

            // The handler is detached while ItemsSource and selection are set in code, so
            // BlocksList_Changed does not run during the refresh. The finally block always
            // reattaches it.
            BlocksList.SelectionChanged -= BlocksList_Changed;

            try
            {
                BlocksList.ItemsSource = all;

                if (current != null)
                {
                    // If the remembered block was deleted, this sets the selection to null; the
                    // else-if then does not fall back to the first block.
                    BlocksList.SelectedItem = all.FirstOrDefault(b => b.Id == current.Value);
                }
                else if (BlocksList.SelectedIndex < 0 && all.Count > 0)
                {
                    BlocksList.SelectedIndex = 0;
                }
            }
            finally
            {
                BlocksList.SelectionChanged += BlocksList_Changed;
            }

            var block = SelectedBlock();

            // Only file names from ExistingTrackPaths are listed, not full paths.
            BlockItemsList.ItemsSource =
                block == null
                ? null
                : block.ExistingTrackPaths()
                    .Select(Path.GetFileName)
                    .ToList();

            BlockInfoText.Text =
                block == null
                ? LanguageManager.T("Nema izabranog bloka")
                : block.DisplayName + ": " + LanguageManager.F("{0} stavki", block.Count);
        }
        private static int GetCartSlotFromSender(object sender)
        {
            // The slot is read from the button Tag as an int or a numeric string; for example, Tag
            // "7" gives 7. Anything else gives 0.
            if (sender is not Button button || button.Tag == null) return 0;
            return button.Tag switch
            {
                int slot => slot,
                string text when int.TryParse(text, out var parsed) => parsed,
                _ => 0
            };
        }

        private void SetCartColorSelection(string colorKey)
        {
            if (CartColorBox == null) return;
            // The flag makes ApplySelectedCartColor ignore the SelectionChanged raised by this
            // programmatic selection, so no color is written back to the service.
            _isUpdatingCartColorSelection = true;
            try
            {
                foreach (var obj in CartColorBox.Items)
                {
                    // The item whose Tag matches the key, ignoring case, is selected. With no
                    // match, the first item is selected instead.
                    if (obj is ComboBoxItem item && string.Equals(item.Tag as string, colorKey, StringComparison.OrdinalIgnoreCase))
                    {
                        CartColorBox.SelectedItem = item;
                        return;
                    }
                }
                if (CartColorBox.Items.Count > 0) CartColorBox.SelectedIndex = 0;
            }
            finally
            {
                _isUpdatingCartColorSelection = false;
            }
        }

        private void ApplySelectedCartColor()
        {
            if (_isUpdatingCartColorSelection) return;
            var colorKey = (CartColorBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.IsNullOrWhiteSpace(colorKey)) return;
            // The cartwall is redrawn and a status line written only when SetColor reports that it
            // changed something.
            if (_cartwallService.SetColor(_selectedCartSlot, colorKey))
            {
                RefreshCartwall();
                AppendStatus(LanguageManager.F("Promenjena boja slota {0} na: {1}", _selectedCartSlot, LanguageManager.T(colorKey)));
            }
        }

        private void RefreshCartwall()
        {
            foreach (var pad in _cartwallService.Pads)
            {
                // Pads are found by their XAML names CartPad{n} and CartPadText{n}; a slot without
                // a button is skipped.
                var button = FindName($"CartPad{pad.Slot}") as Button;
                var label = FindName($"CartPadText{pad.Slot}") as TextBlock;
                if (button == null) continue;

                var caption = string.IsNullOrWhiteSpace(pad.DisplayText)
                    ? $"{LanguageManager.T("Pad")} {pad.Slot}"
                    : ShortPadCaption(pad.DisplayText);
                // The text goes into the inner TextBlock when one exists, so the button's content
                // layout is kept.
                if (label != null)
                    label.Text = caption;
                else
                    button.Content = caption;
                button.Background = ResolveCartBrush(pad.ColorKey, pad.HasFile);
                button.ToolTip = pad.HasFile
                    ? $"F{pad.Slot} {LanguageManager.T("ili dvoklik = pusti preko muzike (maska) · desni klik = fajl, boja, brisanje")}\n{pad.FilePath}"
                    : LanguageManager.T("Desni klik = dodeli audio fajl ovom slotu");
                // The three light colors get dark text, other filled pads get "OnFill", and empty
                // pads get "Text3".
                button.Foreground = (Brush)FindResource(
                    pad.HasFile && (pad.ColorKey == "Žuta" || pad.ColorKey == "Limun žuta" || pad.ColorKey == "Krem")
                    ? "Slot.DarkText" : pad.HasFile ? "OnFill" : "Text3");
                // Only the selected slot gets a visible border.
                button.BorderBrush = pad.Slot == _selectedCartSlot
                    ? (Brush)FindResource("Text")
                    : Brushes.Transparent;
            }

            var selected = _cartwallService.Pads.FirstOrDefault(x => x.Slot == _selectedCartSlot);
            CartwallInfoText.Text =
              selected == null
              ? LanguageManager.F("Izabran slot: {0}", _selectedCartSlot)
              : LanguageManager.F("Izabran slot: {0}", _selectedCartSlot) + " | " + selected.DisplayText;
            // A slot with no pad entry shows "Plava" in the color box.
            SetCartColorSelection(selected?.ColorKey ?? "Plava");
        }

        /// <summary>
        /// Sažeti prikaz naslova za cart slot dugme.
        /// Puni naziv ostaje u CartwallPad.DisplayText — prelomi utiču samo na prikaz.
        /// </summary>
        private static string ShortPadCaption(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var t = text.Trim();
            return FormatPadCaption(t);
        }

        /// <summary>
        /// Razbija naslov na dve linije da stane u cart slot. Reči koje ne
        /// staju u prvu liniju prelaze u drugu; druga linija duža od 14
        /// znakova se skraćuje tačkicama.
        /// </summary>
        private static string FormatPadCaption(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var t = text.Trim();
            // Captions of 14 characters or fewer are returned unchanged.
            if (t.Length <= 14) return t;

            var words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The split is greedy: each later word joins line1 if the result stays within 14
            // characters, otherwise it goes to line2. For "Jingle Morning Show Intro", line1
            // becomes "Jingle Morning" (14 characters) and line2 becomes "Show Intro". A short
            // word can still join line1 after a longer word was pushed down.
            if (words.Length >= 2)
            {
                var line1 = words[0];
                var rest = new List<string>();
                for (var w = 1; w < words.Length; w++)
                {
                    if ((line1 + " " + words[w]).Length <= 14)
                        line1 += " " + words[w];
                    else
                        rest.Add(words[w]);
                }
                var line2 = string.Join(" ", rest);
                if (string.IsNullOrWhiteSpace(line2))
                    line2 = words[^1];
                // A second line longer than 14 characters is cut to 14 and given an ellipsis.
                if (line2.Length > 14)
                    line2 = line2.Substring(0, 14) + "…";
                if (!string.IsNullOrWhiteSpace(line2))
                    return line1 + "\n" + line2;
                return line1;
            }

            // A single long word is cut to VuSegmentCount characters plus an ellipsis.
            if (t.Length > VuSegmentCount)
                return t.Substring(0, VuSegmentCount) + "…";
            return t;
        }

        private Brush ResolveCartBrush(string colorKey, bool hasFile)
        {
            // Empty slots use "Slot.Prazan". A color key without a matching "Slot.*" resource
            // falls back to "Slot.Plava".
            if (!hasFile)
                return (Brush)FindResource("Slot.Prazan");
            return TryFindResource("Slot." + colorKey) as Brush
                ?? (Brush)FindResource("Slot.Plava");
        }

        private void EnsureCuePlayerWindow()
        {
            // The cue window is created only once. Each of its controls is wired to deck B of the
            // playback service through SafeUiAction, which reports errors.
            if (_cuePlayerWindow != null) return;
            _cuePlayerWindow = new CuePlayerWindow { Owner = this };
            _cuePlayerWindow.SetVolumePercent(_cueVolumePercent);
            _cuePlayerWindow.VolumeChanged += percent => { SetCueVolumePercent(percent); };
            _cuePlayerWindow.PauseRequested += () => SafeUiAction(() => _playbackService.PauseB(), "Greška pri pauzi preslušavanja");
            _cuePlayerWindow.PlayRequested += () => SafeUiAction(() => _playbackService.PlayB(), "Greška pri cue reprodukciji");
            // Stop also resets deck B's slider, the cached slider and time values, the time text
            // and the popup position, so the main window and the popup agree.
            _cuePlayerWindow.StopRequested += () => SafeUiAction(() => { _playbackService.StopB(); SliderB.Value = 0; _lastSliderValueB = 0; _lastTimeTextB = string.Empty; TimeTextB.Text = "00:00 / 00:00"; _cuePlayerWindow?.ResetPosition(); }, "Greška pri stopiranju cue plejera");
            _cuePlayerWindow.SeekRequested += sec => SafeUiAction(() => _playbackService.SeekB(TimeSpan.FromSeconds(sec)), "Greška pri premotavanju cue plejera");
            // Closing the window stops and unloads deck B and forgets the waveform path, so
            // reopening it loads the waveform again.
            _cuePlayerWindow.Closed += (_, _) =>
            {
                try { _playbackService.StopBAndUnload(); } catch { }
                _cuePlayerWindow = null; _cueWaveformPath = null;
            };
        }

        private void ShowCuePlayer(string trackName)
        {
            EnsureCuePlayerWindow();
            if (_cuePlayerWindow == null) return;
            _cuePlayerWindow.SetTrackName(trackName);
            // The popup is seeded with deck B's current position and length before it is shown.
            _cuePlayerWindow.UpdateState(_playbackService.CurrentTimeB.TotalSeconds, _playbackService.TotalTimeB.TotalSeconds);
            RequestCueWaveform(_playbackService.CurrentPathB);
            if (!_cuePlayerWindow.IsVisible) _cuePlayerWindow.Show();
            _cuePlayerWindow.Activate();
        }

        private void RefreshCuePopup()
        {
            // Nothing is updated while the popup is closed or hidden.
            if (_cuePlayerWindow == null || !_cuePlayerWindow.IsVisible) return;
            _cuePlayerWindow.SetTrackName(NowPlayingB.Text);
            _cuePlayerWindow.UpdateState(_playbackService.CurrentTimeB.TotalSeconds, _playbackService.TotalTimeB.TotalSeconds);
            RequestCueWaveform(_playbackService.CurrentPathB);
        }

        private void RequestCueWaveform(string? path)
        {
            // A path equal to the last requested one, ignoring case and including null, returns at
            // once without clearing the waveform.
            if (_cuePlayerWindow is null || string.Equals(path, _cueWaveformPath, StringComparison.OrdinalIgnoreCase))
                return;
            _cueWaveformPath = path;
            // Any earlier peak computation is cancelled, and the shown waveform is cleared before
            // the new one loads.
            _cueWaveformCts?.Cancel();
            _cuePlayerWindow.SetWaveform(null);
            // A missing file leaves the waveform empty. Its path is already recorded, so it is not
            // tried again until the path changes.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;
            if (_waveformCache.TryGetValue(path, out var cached))
            {
                _cuePlayerWindow.SetWaveform(cached);
                return;
            }
            var cts = new CancellationTokenSource();
            _cueWaveformCts = cts;
            // Peaks are computed on the thread pool. The continuation drops cancelled, faulted or
            // null results and posts the rest to the UI thread.
            _ = Task.Run(() => ComputeWaveformPeaks(path, WaveformPoints, cts.Token), cts.Token).ContinueWith(task =>
            {
                if (task.Status != TaskStatus.RanToCompletion || task.Result is null)
                    return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The result is always cached, but it is shown only if this path is still the
                    // current cue track.
                    StoreWaveform(path, task.Result);
                    if (string.Equals(path, _cueWaveformPath, StringComparison.OrdinalIgnoreCase))
                        _cuePlayerWindow?.SetWaveform(task.Result);
                }), DispatcherPriority.Background);
            }, TaskScheduler.Default);
        }

        private string TimeAnnouncementBasePath
        {
            get
            {
                // The configured folder is used only if it is set and exists; otherwise the
                // default folder is used.
                if (!string.IsNullOrWhiteSpace(_settings.TimeAnnouncementFolder) && Directory.Exists(_settings.TimeAnnouncementFolder))
                    return _settings.TimeAnnouncementFolder;
                return DefaultTimeAnnouncementFolder;
            }
        }

        private void EmitTimeButton_Click(object sender, RoutedEventArgs e)
        {
            EmitTimeAnnouncement(false);
        }

        private void EmitTimeAnnouncement(bool automatic)
        {
            SafeUiAction(() =>
            {
                // A null mode is treated as "Odmah", and any unrecognized mode falls through to
                // the default case and plays at once.
                var mode = (_settings.TimeAnnouncementMode ?? "Odmah").Trim();

                // Pri emisiji posle pesme saopštava se vreme kada tekuća pesma završi.
                var now = DateTime.Now;
                // The spoken time is moved to the end of the current song only in the two
                // after-song modes, and only while deck A is playing. For example, at 12:00:10
                // with 1:30 left, 12:01:40 is announced.
                var timeWaitForSong = mode is "PoslePesme" or "PoslePesmePrekoMuzike" && _playbackService.IsTrackAPlaying;
                var spokenTime = timeWaitForSong
                    ? now + (_playbackService.TotalTimeA - _playbackService.CurrentTimeA)
                    : now;

                AppLogger.SetLastAction($"Emituj vreme {(automatic ? "automatski" : "klik")}: {now:HH:mm:ss}");
                AppLogger.Info($"Emituj vreme start: {now:HH:mm:ss} | mode={mode} | announce={spokenTime:HH:mm:ss}");

                // An empty file list means the announcement files are missing, and the status line
                // shows the folder that was searched.
                var files = BuildTimeAnnouncementSequence(spokenTime).ToList();
                if (files.Count == 0)
                {
                    AppendStatus(T("Nedostaju audio fajlovi za emitovanje tačnog vremena.") + " " + TimeAnnouncementBasePath);
                    return;
                }

                // The parts are merged into one file, which is passed as a one-item sequence to
                // the chosen start or queue method.
                var mergedFile = CreateMergedTimeAnnouncement(files);
                AppLogger.Info("Emituj vreme sekvenca kreirana: " + mergedFile);
                var displayName = $"{T("Tačno vreme")} {spokenTime:HH:mm}";

                switch (mode)
                {
                    case "PoslePesme":
                        QueueAdOrBlockAfterCurrentTrack(new[] { mergedFile }, displayName);
                        break;
                    case "PrekoMuzike":
                        StartAdOrBlockWithDuckingNow(new[] { mergedFile }, displayName);
                        break;
                    case "PoslePesmePrekoMuzike":
                        QueueAdOrBlockWithDuckingAfterCurrentTrack(new[] { mergedFile }, displayName);
                        break;
                    default:
                        StartAdOrBlockNow(new[] { mergedFile }, displayName);
                        break;
                }
            }, "Greška pri emitovanju tačnog vremena");
        }
    }
}
