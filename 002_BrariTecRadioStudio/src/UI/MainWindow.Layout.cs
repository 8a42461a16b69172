/*
 * Builds the main window's visual tree in code. BuildLayout receives the clock panel and the
 * library's extra button. It fills RootGrid's header, content and status rows, and layers the
 * scheduler overlay, the alert host and a hidden host over the content row. Each Build method
 * takes controls that already exist as fields, sets their sizes, margins and default texts, wraps
 * them with small helpers such as Styled, Chip, Card, Row, Column and Place, and returns one
 * container for its grid cell. Colours, fonts and styles are set with SetResourceReference, so a
 * theme switch repaints everything without rebuilding. Once the tree is in place, BuildLayout
 * attaches the shared context menus, fills the cart colour list, parses the item templates from
 * XAML strings and registers the names that FindName needs.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Shapes = System.Windows.Shapes;

namespace BrariTecRadioStudio.UI;

/// <summary>
/// Places the controls InitializeComponent creates: header, the three content rows that
/// CompactHeightLayout resizes (decks and braritec panel; playlists and the cart wall column;
/// library, encoder, master and mic, overview), status bar, scheduler overlay and popups. Brushes,
/// fonts and styles are resource references to the theme, so they resolve once it is merged.
/// Texts are the Serbian source texts; LanguageManager.ApplyTo translates them.
/// </summary>
public partial class MainWindow
{
    // InitializeComponent fills these with the buttons it creates; BuildLayout places the panels.
    private readonly StackPanel _windowButtons = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Of these, the encoder row follows Start and Stop in the encoder card, and the message row
    /// sits right of the PORUKE caption. The three scheduler rows go in the overlay's header,
    /// beside the source box and above the timer list.
    /// </summary>
    private readonly StackPanel _encoderButtons = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _messageButtons = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _schedulerHeaderButtons = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _schedulerSourceButtons = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _schedulerItemButtons = new() { Orientation = Orientation.Horizontal };

    /// <summary>Cart pad colours: each key is stored in CartwallPad.ColorKey and drawn with the
    /// theme brush "Slot.&lt;key&gt;" (unknown keys fall back to Slot.Plava).</summary>
    private static readonly string[] CartColorKeys = { "Plava", "Crvena", "Zelena", "Žuta", "Limun žuta", "Narandžasta", "Ljubičasta", "Krem", "Siva" };

    /// <summary>
    /// Path markup in the Geometry.Parse mini-language. Each use calls Geometry.Parse again, so
    /// every deck badge and the panel icon get their own Geometry instance. The shapes that use it
    /// draw it as a 2 px stroke, scaled by Stretch.Uniform to 12 px on the deck badges and 22 px in
    /// the BrariTec panel header.
    /// </summary>
    private const string OnAirGeometry = "M10,12 A2,2 0 1 0 14,12 A2,2 0 1 0 10,12 M7.8,7.8 A6,6 0 0 0 7.8,16.2 M16.2,7.8 A6,6 0 0 1 16.2,16.2 M4.9,4.9 A10,10 0 0 0 4.9,19.1 M19.1,4.9 A10,10 0 0 1 19.1,19.1";
    /// <summary>
    /// Path markup for the artwork placeholder that BuildDeck draws as a 40 px stroked shape
    /// beneath each deck's letter.
    /// </summary>
    private const string NoteGeometry = "M9,18 L9,5 L21,3 L21,16 M9,18 A3,3 0 1 1 3,18 A3,3 0 1 1 9,18 M21,16 A3,3 0 1 1 15,16 A3,3 0 1 1 21,16";

    /// <summary>
    /// Assembles the window once: header, content and status bar fill RootGrid's three rows, and
    /// the scheduler overlay, alert host and hidden host share the content row. clockPanel is
    /// placed in the header and also serves as the format clock popup's anchor. libraryMoreButton
    /// ends up at the right of the library tabs. A second call would give the same elements a
    /// second parent and register the names again, both of which WPF rejects with an exception.
    /// </summary>
    private void BuildLayout(FrameworkElement clockPanel, Button libraryMoreButton)
    {
        // Foreground is set through TextElement.ForegroundProperty, which inherits down the tree,
        // so any text that Styled does not colour still picks up the theme's Text brush.
        RootGrid.SetResourceReference(Panel.BackgroundProperty, "Bg");
        RootGrid.SetResourceReference(TextElement.ForegroundProperty, "Text");
        // Header and status bar size to their content and the content grid takes what is left; for
        // example, a 900 px tall root with a 60 px header and a 26 px status bar leaves 814 px for
        // row 1.
        AddRows(RootGrid, "Auto,*,Auto");
        RootGrid.Children.Add(Place(BuildHeader(clockPanel), 0));

        // Content rows: top 306 / middle * / bottom 272 px, as CompactHeightLayout expects.
        AddRows(ContentGrid, "306,*,272");
        // The 6 px side margins plus each Card's 4 px margin put 10 px between the window edge and
        // the outer cards.
        ContentGrid.Margin = new Thickness(6, 4, 6, 4);
        // Each row builder returns one element. The row index passed to Place must match the
        // 306,*,272 definitions: 0 is the decks, 1 the lists and cart column, 2 the library and
        // status cards.
        ContentGrid.Children.Add(Place(BuildTopRow(), 0));
        ContentGrid.Children.Add(Place(BuildMiddleRow(), 1));
        ContentGrid.Children.Add(Place(BuildBottomRow(libraryMoreButton), 2));
        // ContentGrid is added before the overlays that also sit in row 1, so anything added to
        // RootGrid after it is drawn above it.
        RootGrid.Children.Add(Place(ContentGrid, 1));

        // The status bar takes the bottom Auto row, so its height is one line of text plus its
        // padding and top border.
        RootGrid.Children.Add(Place(BuildStatusBar(), 2));
        // The overlay is placed in row 1 only, so while visible it dims the content area but
        // leaves the header and status bar uncovered; BuildSchedulerOverlay returns it collapsed.
        RootGrid.Children.Add(Place(BuildSchedulerOverlay(), 1));
        // The alert host floats at the top centre of the content row, 12 px down. It is added
        // after the scheduler overlay, so it is drawn above it when both are visible. It starts
        // collapsed and takes no space.
        OperatorAlertHost.VerticalAlignment = VerticalAlignment.Top;
        OperatorAlertHost.HorizontalAlignment = HorizontalAlignment.Center;
        OperatorAlertHost.Margin = new Thickness(0, 12, 0, 0);
        OperatorAlertHost.Visibility = Visibility.Collapsed;
        RootGrid.Children.Add(Place(OperatorAlertHost, 1));
        // BuildPopups fills both popups before they join RootGrid. A Popup measures as zero size
        // in its grid cell and shows its child in its own layer when opened. Adding the popups
        // here gives them a place in the window's tree without taking layout space.
        BuildPopups(clockPanel);
        RootGrid.Children.Add(GlobalSearchPopup);
        RootGrid.Children.Add(FormatClockPopup);
        // The hidden host is added last and stays collapsed, so it neither takes space nor draws
        // over row 1.
        RootGrid.Children.Add(Place(BuildLegacyHost(), 1));

        // The shared menus: the track menu serves every track list (TrackContextMenu_Opened tells
        // them apart by PlacementTarget), the ads menu the ads list.
        foreach (var list in new ListBox[] { ListA, ListB, LibraryList, MaskList, BlockItemsList })
            list.ContextMenu = TrackContextMenu;
        // AdsList gets its own menu. BlockItemsList still carries the track menu, although
        // BuildLegacyHost puts it in the hidden host.
        AdsList.ContextMenu = AdsContextMenu;

        // Each item carries the colour key both as its content and as its Tag, so code reading the
        // selection can take the key from Tag rather than from the displayed content.
        foreach (var key in CartColorKeys)
            CartColorBox.Items.Add(new ComboBoxItem { Content = key, Tag = key });

        // Templates and name registration come last, once every list and named element has been
        // configured.
        ApplyItemTemplates();
        RegisterLayoutNames();
    }

    /// <summary>Names looked up with FindName by CompactHeightLayout.SetLevel (the cart pads are
    /// registered where InitializeComponent creates them).</summary>
    private void RegisterLayoutNames()
    {
        // Each entry pairs nameof(field) with the field itself, so renaming a field also renames
        // its registered name. RegisterName adds the entries to the window's name scope, and a
        // name that is already in that scope makes it throw.
        var named = new (string Name, object Element)[]
        {
            (nameof(CartwallGrid), CartwallGrid), (nameof(TimeAnnounceButton), TimeAnnounceButton),
            (nameof(MasksHeader), MasksHeader), (nameof(StopBroadcastButton), StopBroadcastButton),
            (nameof(BrariTecTab), BrariTecTab), (nameof(DeckAArt), DeckAArt), (nameof(DeckBArt), DeckBArt),
            (nameof(WaveformA), WaveformA), (nameof(WaveformB), WaveformB),
            (nameof(DeckAPlayButton), DeckAPlayButton), (nameof(DeckAStopButton), DeckAStopButton),
            (nameof(DeckANextButton), DeckANextButton), (nameof(DeckBPlayButton), DeckBPlayButton),
            (nameof(DeckBStopButton), DeckBStopButton), (nameof(DeckBNextButton), DeckBNextButton),
            (nameof(BrariTecRemainingText), BrariTecRemainingText), (nameof(BrariTecPanel), BrariTecPanel),
            (nameof(AirSwitchButton), AirSwitchButton), (nameof(BrariTecElapsedText), BrariTecElapsedText),
            (nameof(BrariTecSwitchCaption), BrariTecSwitchCaption),
            (nameof(SwitchAfterCurrentRadio), SwitchAfterCurrentRadio), (nameof(SwitchNowRadio), SwitchNowRadio),
            (nameof(SwitchFadeRadio), SwitchFadeRadio), (nameof(SwitchCutRadio), SwitchCutRadio),
            (nameof(EncoderInfoGrid), EncoderInfoGrid), (nameof(ListenersBigText), ListenersBigText),
            (nameof(ProcessorAirButtons), ProcessorAirButtons), (nameof(MicDeviceCombo), MicDeviceCombo),
            (nameof(LineInStatusText), LineInStatusText)
        };
        foreach (var (name, element) in named)
            RegisterName(name, element);
    }

    // ---------------------------------------------------------------- header

    private UIElement BuildHeader(FrameworkElement clockPanel)
    {
        // One row and six columns: menu button, titles, a star spacer that pushes everything after
        // it to the right edge, clock, status tiles and window buttons.
        var grid = NewGrid("Auto", "Auto,Auto,*,Auto,Auto,Auto");
        // Glyph codes are characters of the Font.Icon font that GlyphButton applies; the 12 px
        // right margin separates the menu button from the title.
        GlyphButton(AppMenuButton, "\uE700", "Meni");
        AppMenuButton.Margin = new Thickness(0, 0, 12, 0);
        grid.Children.Add(Place(AppMenuButton, 0, 0));

        // These are default texts; the website link gets only a hand cursor here and no text.
        HeaderTitleText.Text = "BrariTec Studio";
        AppSubtitleText.Text = "Radio Studio";
        WebsiteLinkText.Cursor = Cursors.Hand;
        // The title sits above, with subtitle and link side by side below it. Styled returns its
        // block, so styled texts can be nested straight into Column and Row.
        var titles = Column(Styled(HeaderTitleText, "Text", 18, FontWeights.Bold),
            Row(Styled(AppSubtitleText, "Text3", 11), Styled(WebsiteLinkText, "Info", 11)));
        WebsiteLinkText.Margin = new Thickness(8, 0, 0, 0);
        titles.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(Place(titles, 0, 1));

        // DateText and ClockText are styled but not placed here; the header places clockPanel,
        // which the caller builds.
        Styled(DateText, "Text2", 11);
        Styled(ClockText, "Text", 24, FontWeights.Bold);
        ClockText.SetResourceReference(TextBlock.FontFamilyProperty, "Font.Mono");
        // The hand cursor and tooltip mark the click that opens the format clock; BuildPopups
        // anchors that popup below this same panel.
        clockPanel.Cursor = Cursors.Hand;
        clockPanel.ToolTip = "Klik: format sata";
        clockPanel.VerticalAlignment = VerticalAlignment.Center;
        clockPanel.Margin = new Thickness(12, 0, 12, 0);
        grid.Children.Add(Place(clockPanel, 0, 3));

        // The stream dot starts in Text3, and the tiles show placeholder values (OFFLINE, a dash)
        // until they are filled.
        StreamDot.Width = StreamDot.Height = 8;
        StreamDot.Margin = new Thickness(0, 0, 6, 0);
        StreamDot.SetResourceReference(Shapes.Shape.FillProperty, "Text3");
        Styled(StreamStateText, "Text3", 13, FontWeights.Bold, "OFFLINE");
        Styled(CurrentListenersText, "Text", 13, FontWeights.Bold, "—");
        // Glyph returns its block, so this margin lands on the processor glyph itself.
        Glyph(ProcessorTileGlyph, "\uE9E9", 13).Margin = new Thickness(0, 0, 6, 0);
        Styled(ProcessorStateText, "Text", 13, FontWeights.Bold);
        ProcessorTile.ToolTip = "Klik: otvori procesor";
        StreamTile.ToolTip = "Klik: otvori Encoder";
        ProcessorTile.Cursor = StreamTile.Cursor = Cursors.Hand;
        // Three tiles side by side, each a caption over a value. Tile gives every tile a 6 px left
        // margin, so there is also a gap before the first tile.
        var tiles = Row(Tile(StreamTile, "STREAM", Row(StreamDot, StreamStateText)),
            Tile(ListenersTile, "SLUŠAOCI", CurrentListenersText),
            Tile(ProcessorTile, "PROCESOR", Row(ProcessorTileGlyph, ProcessorStateText)));
        StreamDot.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(Place(tiles, 0, 4));

        // The 12 px left margin separates the window buttons from the last tile.
        _windowButtons.Margin = new Thickness(12, 0, 0, 0);
        _windowButtons.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(Place(_windowButtons, 0, 5));

        // Only the bottom border edge is 1 px, drawing a single line between header and content;
        // padding is 12 px on the left and 8 px elsewhere.
        var header = new Border { Padding = new Thickness(12, 8, 8, 8), BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
        header.SetResourceReference(Border.BackgroundProperty, "Elevated");
        header.SetResourceReference(Border.BorderBrushProperty, "Border");
        return header;
    }

    /// <summary>
    /// Turns an existing Border into a status tile with the caption on top and the value below. The
    /// 96 px minimum width keeps a tile from shrinking around a short value such as a dash.
    /// </summary>
    private static Border Tile(Border tile, string caption, UIElement value)
    {
        tile.Child = Column(Caption(caption), value);
        tile.CornerRadius = new CornerRadius(8);
        tile.Padding = new Thickness(12, 4, 12, 4);
        tile.Margin = new Thickness(6, 0, 0, 0);
        tile.MinWidth = 96;
        tile.BorderThickness = new Thickness(1);
        tile.SetResourceReference(Border.BackgroundProperty, "Surface2");
        tile.SetResourceReference(Border.BorderBrushProperty, "Border");
        return tile;
    }

    // ---------------------------------------------------------------- top row: decks and braritec panel

    private UIElement BuildTopRow()
    {
        // Decks A and B share equally the space left beside the fixed 380 px centre column; in a
        // 1300 px wide row each deck gets 460 px.
        var grid = NewGrid("*", "*,380,*");
        // Each deck part is passed in separately because it is a field of the window. The last
        // argument, side, becomes the source text (Lista A) and the letter in the artwork corner.
        grid.Children.Add(Place(BuildDeck(DeckAPanel, DeckABadge, DeckABadgeIcon, DeckABadgeText, DeckASourceText, DeckAArt,
            DeckAArtLetter, DeckAArtIcon, DeckAArtGlyph, DeckATypeBadge, DeckATypeText, DeckAArtistText, DeckATitleText,
            DeckAFormatText, DeckALocateButton, DeckAActionButton, DeckAActionGlyph, DeckAActionText, WaveformA,
            WaveBarsRestA, WaveFillA, WaveBarsPlayedA, WaveKnobA, DeckAElapsedText, DeckATotalText, DeckAPlayButton,
            DeckAPlayGlyph, DeckAStopButton, DeckANextButton, DeckANextLabel, DeckANextText, "A"), 0, 0));
        // The BrariTec panel takes the fixed centre column, above the cart column of the same
        // width in the middle row.
        grid.Children.Add(Place(BuildBrariTecPanel(), 0, 1));
        grid.Children.Add(Place(BuildDeck(DeckBPanel, DeckBBadge, DeckBBadgeIcon, DeckBBadgeText, DeckBSourceText, DeckBArt,
            DeckBArtLetter, DeckBArtIcon, DeckBArtGlyph, DeckBTypeBadge, DeckBTypeText, DeckBArtistText, DeckBTitleText,
            DeckBFormatText, DeckBLocateButton, DeckBActionButton, DeckBActionGlyph, DeckBActionText, WaveformB,
            WaveBarsRestB, WaveFillB, WaveBarsPlayedB, WaveKnobB, DeckBElapsedText, DeckBTotalText, DeckBPlayButton,
            DeckBPlayGlyph, DeckBStopButton, DeckBNextButton, DeckBNextLabel, DeckBNextText, "B"), 0, 2));
        return grid;
    }

    /// <summary>
    /// Arranges one deck into six rows: badge line, artwork with track info, waveform, times, an
    /// empty star row and the transport line. The empty star row absorbs any spare height, so the
    /// transport line always sits at the bottom of the card. The collapsed badge icon, type badge,
    /// waveform fill and knob are the deck's starting empty state.
    /// </summary>
    private static Border BuildDeck(Border panel, Border badge, Shapes.Path badgeIcon, TextBlock badgeText, TextBlock source,
        Border art, TextBlock artLetter, Shapes.Path artIcon, TextBlock artGlyph, Border typeBadge, TextBlock typeText,
        TextBlock artist, TextBlock title, TextBlock format, Button locate, Button action, TextBlock actionGlyph,
        TextBlock actionText, Grid wave, Shapes.Path waveRest, Border waveFill, Shapes.Path wavePlayed,
        Shapes.Rectangle knob, Run elapsed, Run total, Button play, TextBlock playGlyph, Button stop, Button next,
        TextBlock nextLabel, TextBlock nextText, string side)
    {
        var grid = NewGrid("Auto,Auto,Auto,Auto,*,Auto", "*");

        // Badge row: state badge, source text, locate button.
        badgeIcon.Data = Geometry.Parse(OnAirGeometry);
        // The icon starts collapsed, so an empty deck shows only the PRAZNO text in its badge.
        badgeIcon.Stretch = Stretch.Uniform;
        badgeIcon.Width = badgeIcon.Height = 12;
        badgeIcon.StrokeThickness = 2;
        badgeIcon.Margin = new Thickness(0, 0, 5, 0);
        badgeIcon.Visibility = Visibility.Collapsed;
        badgeIcon.SetResourceReference(Shapes.Shape.StrokeProperty, "OnFill");
        // The badge chip wraps the icon and state text on the Surface2 background.
        Chip(badge, Row(badgeIcon, Styled(badgeText, "Text3", 11, FontWeights.Bold, "PRAZNO")), "Surface2");
        // The 10 px left margin spaces the source text from the badge chip.
        Styled(source, "Text2", 12, null, "Lista " + side).Margin = new Thickness(10, 0, 0, 0);
        source.VerticalAlignment = VerticalAlignment.Center;
        // In the DockPanel that DockRight returns, the locate button is docked right and the badge
        // row fills the rest.
        GlyphButton(locate, "\uE81D", "Pronađi u listi");
        grid.Children.Add(Place(DockRight(locate, Row(badge, source)), 0));

        // Artwork and track info, with the deck action button on the right.
        art.Width = art.Height = 104;
        // ClipToBounds keeps artwork and placeholders from drawing outside the 104 px square.
        art.CornerRadius = new CornerRadius(8);
        art.ClipToBounds = true;
        art.SetResourceReference(Border.BackgroundProperty, "Surface2");
        // The deck letter stays in the corner under the icon, glyph or artwork placeholder.
        Styled(artLetter, "Text3", 14, FontWeights.Bold, side);
        // Stretch.Uniform scales the note path into 40 × 40 px without distorting it.
        artIcon.Data = Geometry.Parse(NoteGeometry);
        artIcon.Stretch = Stretch.Uniform;
        artIcon.Width = artIcon.Height = 40;
        artIcon.StrokeThickness = 2;
        artIcon.SetResourceReference(Shapes.Shape.StrokeProperty, "Text3");
        // The glyph layer starts empty and collapsed, so the note icon is the visible placeholder.
        Glyph(artGlyph, string.Empty, 40).Visibility = Visibility.Collapsed;
        var artLayers = new Grid();
        // Icon and glyph share the grid's single cell, centred. The letter is added after them, so
        // it is drawn above both in the bottom right corner.
        foreach (FrameworkElement layer in new FrameworkElement[] { artIcon, artGlyph })
        {
            layer.HorizontalAlignment = HorizontalAlignment.Center;
            layer.VerticalAlignment = VerticalAlignment.Center;
            artLayers.Children.Add(layer);
        }
        artLetter.HorizontalAlignment = HorizontalAlignment.Right;
        artLetter.VerticalAlignment = VerticalAlignment.Bottom;
        artLetter.Margin = new Thickness(0, 0, 8, 4);
        artLayers.Children.Add(artLetter);
        art.Child = artLayers;
        // The type badge stays hidden until it is made visible; its text starts with the
        // Type.Music brush.
        typeBadge.BorderThickness = new Thickness(1);
        typeBadge.HorizontalAlignment = HorizontalAlignment.Left;
        typeBadge.Visibility = Visibility.Collapsed;
        Chip(typeBadge, Styled(typeText, "Type.Music", 10, FontWeights.Bold), null);
        // Type badge, artist, title and format stack from top to bottom between the artwork and
        // the action button.
        var info = Column(typeBadge, Styled(artist, "Text2", 13), Styled(title, "Text", 18, FontWeights.SemiBold), Styled(format, "Text3", 11));
        info.Margin = new Thickness(12, 0, 8, 0);
        info.VerticalAlignment = VerticalAlignment.Center;
        // Artist and title trim with an ellipsis instead of wrapping, so each stays on one line.
        title.TextTrimming = artist.TextTrimming = TextTrimming.CharacterEllipsis;
        // The action button shows a glyph over a bold label, both centred. Its fixed 76 px width
        // keeps the info column's width from depending on the label.
        action.Content = Column(Glyph(actionGlyph, "\uE893", 18), Styled(actionText, "Text", 10, FontWeights.Bold));
        actionGlyph.HorizontalAlignment = actionText.HorizontalAlignment = HorizontalAlignment.Center;
        action.Width = 76;
        action.VerticalAlignment = VerticalAlignment.Center;
        action.SetResourceReference(StyleProperty, "Ui.Button");
        // Artwork and action button take their own widths, and the info column gets the rest.
        var media = NewGrid("Auto", "Auto,*,Auto");
        media.Margin = new Thickness(0, 10, 0, 0);
        media.Children.Add(Place(art, 0, 0));
        media.Children.Add(Place(info, 0, 1));
        media.Children.Add(Place(action, 0, 2));
        grid.Children.Add(Place(media, 1));

        // Waveform: the played part is the rest geometry drawn again inside the fill, which
        // SetWaveProgress widens; the knob marks the position.
        wave.Height = 38;
        // The 38 px strip clips its children, so the fill and knob never draw outside it.
        wave.Margin = new Thickness(0, 10, 0, 0);
        wave.ClipToBounds = true;
        wave.Cursor = Cursors.Hand;
        wave.SetResourceReference(Panel.BackgroundProperty, "Surface2");
        waveRest.SetResourceReference(Shapes.Shape.FillProperty, "Text3");
        wavePlayed.SetResourceReference(Shapes.Shape.FillProperty, "BrariTec");
        // The fill grows from the left edge, and at width 0 and collapsed nothing of the played
        // path shows. Because the fill clips, widening it uncovers the played path from the left;
        // a fill half the strip wide shows the first half.
        waveFill.HorizontalAlignment = HorizontalAlignment.Left;
        waveFill.ClipToBounds = true;
        waveFill.Width = 0;
        waveFill.Visibility = Visibility.Collapsed;
        waveFill.SetResourceReference(Border.BackgroundProperty, "Tint.BrariTec");
        waveFill.Child = wavePlayed;
        // The knob is a 2 px wide bar, left-aligned and collapsed until a position is shown.
        knob.Width = 2;
        knob.HorizontalAlignment = HorizontalAlignment.Left;
        knob.Visibility = Visibility.Collapsed;
        knob.SetResourceReference(Shapes.Shape.FillProperty, "Text");
        // Child order is drawing order: the rest path at the bottom, the played fill over it and
        // the knob on top.
        wave.Children.Add(waveRest);
        wave.Children.Add(waveFill);
        wave.Children.Add(knob);
        grid.Children.Add(Place(wave, 2));

        // Elapsed and total are Runs in one TextBlock joined by " / ", so the line reads like
        // 01:23 / 03:45, with only the total in Text3.
        elapsed.Text = total.Text = "00:00";
        elapsed.FontWeight = FontWeights.Bold;
        total.SetResourceReference(TextElement.ForegroundProperty, "Text3");
        var times = new TextBlock { FontSize = 15, Margin = new Thickness(0, 6, 0, 0) };
        times.SetResourceReference(TextBlock.FontFamilyProperty, "Font.Mono");
        times.Inlines.Add(elapsed);
        times.Inlines.Add(new Run(" / "));
        times.Inlines.Add(total);
        grid.Children.Add(Place(times, 3));

        // Transport buttons and the next item.
        play.Content = Glyph(playGlyph, "\uE768", 20);
        // Play uses the primary button style with a 20 px glyph; stop and next are icon buttons
        // with tooltips.
        play.SetResourceReference(StyleProperty, "Ui.Button.Primary");
        GlyphButton(stop, "\uE71A", "Stop");
        GlyphButton(next, "\uE893", "Sledeća");
        // All three transport buttons get the same 56 × 44 px size and a 6 px gap, 186 px in all.
        foreach (var button in new[] { play, stop, next })
        {
            button.Width = 56;
            button.Height = 44;
            button.Margin = new Thickness(0, 0, 6, 0);
        }
        // The next item's text trims instead of wrapping, so the transport line keeps one height.
        Styled(nextText, "Text", 13).TextTrimming = TextTrimming.CharacterEllipsis;
        var nextInfo = Column(Caption(nextLabel, "SLEDEĆE"), nextText);
        nextInfo.Margin = new Thickness(8, 0, 0, 0);
        nextInfo.VerticalAlignment = VerticalAlignment.Center;
        // Buttons dock left in the order play, stop, next. nextInfo is added last and, as the
        // DockPanel's last child, fills the remaining width.
        var transport = new DockPanel();
        foreach (var button in new[] { play, stop, next })
        {
            DockPanel.SetDock(button, Dock.Left);
            transport.Children.Add(button);
        }
        transport.Children.Add(nextInfo);
        grid.Children.Add(Place(transport, 5));

        // Card gives the deck's panel 14 px padding and a 2 px border.
        return Card(panel, grid, 14, 2);
    }

    /// <summary>
    /// Lays out the centre panel: a 46 px header row across all columns, then the left and right VU
    /// columns around a centre stack. That stack holds the countdown, source, title, switch options
    /// and the air switch button.
    /// </summary>
    private UIElement BuildBrariTecPanel()
    {
        // The glow is the pill behind the header text: UpdateBrariTecCenter shows it while the
        // program plays, with the text in OnFill on it, and hides it (Warn text) otherwise.
        BrariTecGlow.CornerRadius = new CornerRadius(14);
        // The glow starts fully transparent and ignores hit testing, so it never blocks clicks on
        // the header text.
        BrariTecGlow.Opacity = 0;
        BrariTecGlow.IsHitTestVisible = false;
        BrariTecGlow.SetResourceReference(Border.BackgroundProperty, "BrariTecFill");

        // Rows are the 46 px header and the rest. Columns are the two VU columns, sized to
        // content, around a star centre.
        var grid = NewGrid("46,*", "Auto,*,Auto");
        BrariTecIcon.Data = Geometry.Parse(OnAirGeometry);
        BrariTecIcon.Stretch = Stretch.Uniform;
        BrariTecIcon.Width = BrariTecIcon.Height = 22;
        BrariTecIcon.StrokeThickness = 2;
        BrariTecIcon.Margin = new Thickness(0, 0, 8, 0);
        BrariTecIcon.SetResourceReference(Shapes.Shape.StrokeProperty, "Text3");
        // The default header is OFF AIR in the Warn brush; its margins make the glow pill 14 px
        // wider than the text on each side.
        Styled(BrariTecHeaderText, "Warn", 18, FontWeights.Bold, "OFF AIR").Margin = new Thickness(14, 2, 14, 2);
        // Glow and header text share one grid cell; the glow comes first, so it is drawn behind
        // the text.
        var head = Row(BrariTecIcon, new Grid { Children = { BrariTecGlow, BrariTecHeaderText } });
        head.HorizontalAlignment = HorizontalAlignment.Center;
        head.VerticalAlignment = VerticalAlignment.Center;
        // Place's span arguments put the header in row 0 across all three columns.
        grid.Children.Add(Place(head, 0, 0, 1, 3));

        // The last argument mirrors the column: true puts the scale on the outer left, false on
        // the outer right.
        grid.Children.Add(Place(VuColumn(VuScaleCanvas, VuTrackL, VuClipL, VuClipTextL, true), 1, 0));
        grid.Children.Add(Place(VuColumn(VuScaleCanvasR, VuTrackR, VuClipR, VuClipTextR, false), 1, 2));

        // Centring is set once here for the texts that appear in the centre column.
        foreach (var text in new[] { BrariTecRemainingText, BrariTecElapsedText, BrariTecTitleText, BrariTecCaptionText, BrariTecSwitchCaption })
            text.HorizontalAlignment = HorizontalAlignment.Center;
        // The countdown starts at −00:00 in Text3 at 38 px.
        Styled(BrariTecRemainingText, "Text3", 38, FontWeights.Bold, "−00:00");
        BrariTecRemainingText.SetResourceReference(TextBlock.FontFamilyProperty, "Font.Mono");
        Styled(BrariTecElapsedText, "Text3", 11);
        // The source badge is a Surface2 chip centred in the column.
        Chip(BrariTecSourceBadge, Styled(BrariTecSourceText, "Text2", 10, FontWeights.Bold), "Surface2");
        BrariTecSourceBadge.HorizontalAlignment = HorizontalAlignment.Center;
        BrariTecSourceBadge.Margin = new Thickness(0, 4, 0, 2);
        Styled(BrariTecTitleText, "Text", 13, FontWeights.SemiBold).TextTrimming = TextTrimming.CharacterEllipsis;

        // GroupName forms two radio groups: timing (POSLE PESME or ODMAH) and style (FADE or CUT).
        // Radios with different group names do not uncheck each other, so one choice from each
        // group can be checked at once.
        SwitchAfterCurrentRadio.Content = "POSLE PESME";
        SwitchNowRadio.Content = "ODMAH";
        SwitchAfterCurrentRadio.GroupName = SwitchNowRadio.GroupName = "SwitchTiming";
        SwitchFadeRadio.Content = "FADE";
        SwitchCutRadio.Content = "CUT";
        SwitchFadeRadio.GroupName = SwitchCutRadio.GroupName = "SwitchStyle";
        // Timing radios are 28 px high and style radios 32 px.
        SwitchAfterCurrentRadio.Height = SwitchNowRadio.Height = 28;
        SwitchFadeRadio.Height = SwitchCutRadio.Height = 32;
        // Each UniformGrid splits its row into two equal halves for one pair of radios.
        var timing = new UniformGrid { Columns = 2, Children = { SwitchAfterCurrentRadio, SwitchNowRadio } };
        var style = new UniformGrid { Columns = 2, Children = { SwitchFadeRadio, SwitchCutRadio } };
        foreach (var radio in new[] { SwitchAfterCurrentRadio, SwitchNowRadio, SwitchFadeRadio, SwitchCutRadio })
        {
            radio.VerticalContentAlignment = VerticalAlignment.Center;
            radio.Margin = new Thickness(2, 1, 2, 1);
        }

        // The pending panel shows the info text with the cancel button docked right, on the
        // Tint.Warn background; it starts collapsed.
        GlyphButton(CancelPendingSwitchButton, "\uE711", "Otkaži zakazani prelaz");
        Styled(PendingInfoText, "Warn", 11).TextWrapping = TextWrapping.Wrap;
        PendingInfoPanel.Visibility = Visibility.Collapsed;
        Chip(PendingInfoPanel, DockRight(CancelPendingSwitchButton, PendingInfoText), "Tint.Warn");
        PendingInfoPanel.Margin = new Thickness(0, 2, 0, 2);

        // The air switch button pairs a 14 px glyph with the NA LISTU B label and uses the
        // standard button style.
        AirSwitchButton.Content = Row(Glyph(AirSwitchGlyph, "\uE8AB", 14), Styled(AirSwitchText, "Text", 12, FontWeights.Bold, "NA LISTU B"));
        AirSwitchGlyph.Margin = new Thickness(0, 0, 6, 0);
        AirSwitchButton.Height = 32;
        AirSwitchButton.Margin = new Thickness(0, 4, 0, 0);
        AirSwitchButton.SetResourceReference(StyleProperty, "Ui.Button");

        // This sets the centre column's top-to-bottom order. PendingInfoPanel sits between the
        // switch options and the button and takes no space while collapsed.
        var center = Column(Caption(BrariTecCaptionText, "PREOSTALO"), BrariTecRemainingText, BrariTecElapsedText,
            BrariTecSourceBadge, BrariTecTitleText, Caption(BrariTecSwitchCaption, "PRELAZ NA DRUGU LISTU"), timing, style,
            PendingInfoPanel, AirSwitchButton);
        center.Margin = new Thickness(8, 0, 8, 8);
        grid.Children.Add(Place(center, 1, 1));

        // The panel gets a 2 px border, but Card is called with 0 padding, so all inner spacing
        // comes from the children's margins.
        BrariTecPanel.BorderThickness = new Thickness(2);
        return Card(BrariTecPanel, grid, 0, 2);
    }

    /// <summary>
    /// Builds one VU meter column: scale and track side by side, with the clip box below spanning
    /// both. For the left meter the 26 px scale is on the outside and the 14 px track inside. For
    /// the right meter the order is reversed, so both scales face the panel edges.
    /// </summary>
    private static Grid VuColumn(Canvas scale, UniformGrid track, Border clip, TextBlock clipText, bool left)
    {
        var grid = NewGrid("*,Auto", left ? "26,14" : "14,26");
        grid.Margin = new Thickness(left ? 6 : 0, 0, left ? 0 : 6, 8);
        // One column makes the track's UniformGrid stack its children vertically, one cell per
        // child.
        track.Columns = 1;
        grid.Children.Add(Place(scale, 0, left ? 0 : 1));
        grid.Children.Add(Place(track, 0, left ? 1 : 0));
        // The clip box is 14 px high and starts with the Vu.OffR background and CLIP text in
        // Vu.NumR.
        clip.Height = 14;
        clip.CornerRadius = new CornerRadius(2);
        clip.Margin = new Thickness(0, 4, 0, 0);
        clip.SetResourceReference(Border.BackgroundProperty, "Vu.OffR");
        clip.Child = Styled(clipText, "Vu.NumR", 8, FontWeights.Bold, "CLIP");
        clipText.HorizontalAlignment = HorizontalAlignment.Center;
        clipText.VerticalAlignment = VerticalAlignment.Center;
        // Row 1 holds the clip box across both columns.
        grid.Children.Add(Place(clip, 1, 0, 1, 2));
        return grid;
    }

    // ---------------------------------------------------------------- middle row: playlists and cart column

    private UIElement BuildMiddleRow()
    {
        // Same column split as the top row, so the 380 px cart column lines up under the BrariTec
        // panel and each list under its deck.
        var grid = NewGrid("*", "*,380,*");
        grid.Children.Add(Place(BuildPlaylistPanel(ListAPanel, ListAHeader, ListA, "LISTA A", ListAAirBadge, ListAAirBadgeText, ShuffleABadge, ShuffleABadgeText, CountTextADisplay), 0, 0));
        grid.Children.Add(Place(BuildCartColumn(), 0, 1));
        grid.Children.Add(Place(BuildPlaylistPanel(ListBPanel, ListBHeader, ListB, "LISTA B", ListBAirBadge, ListBAirBadgeText, ShuffleBBadge, ShuffleBBadgeText, CountTextBDisplay), 0, 2));
        return grid;
    }

    /// <summary>
    /// Completes one playlist card. It adds the title panel to the header DockPanel, docks the
    /// header on top and lets the list fill the rest of the card.
    /// </summary>
    private static Border BuildPlaylistPanel(Border panel, DockPanel header, ListBox list, string title, Border airBadge,
        TextBlock airBadgeText, Border shuffleBadge, TextBlock shuffleBadgeText, TextBlock count)
    {
        // BuildListHeader added the toolbar as the first child; the title panel goes last, as
        // CompactListToolbar expects (its last child, the count, is left out of the title width).
        Chip(airBadge, Styled(airBadgeText, "OnFill", 10, FontWeights.Bold), "Surface2");
        // The shuffle badge starts collapsed; the air badge is a Surface2 chip with OnFill text.
        Chip(shuffleBadge, Styled(shuffleBadgeText, "Time", 10, FontWeights.Bold), "Tint.Time");
        shuffleBadge.Visibility = Visibility.Collapsed;
        airBadge.Margin = shuffleBadge.Margin = new Thickness(8, 0, 0, 0);
        Styled(count, "Text3", 11).Margin = new Thickness(8, 0, 0, 0);
        // The title TextBlock is created here and is not kept in a field.
        var titlePanel = Row(Styled(new TextBlock(), "Text", 14, FontWeights.Bold, title), airBadge, shuffleBadge, count);
        titlePanel.VerticalAlignment = VerticalAlignment.Center;
        // Every part of the title row is vertically centred, so the 14 px title lines up with the
        // 10–11 px badges and count.
        foreach (FrameworkElement child in titlePanel.Children)
            child.VerticalAlignment = VerticalAlignment.Center;
        // Added last, the title panel is the header DockPanel's last child and fills the width
        // left beside the toolbar.
        header.Children.Add(titlePanel);
        header.Margin = new Thickness(0, 0, 0, 6);
        DockPanel.SetDock(header, Dock.Top);

        // AllowDrop lets the list accept drops, and Extended selection allows ranges with Shift
        // and additions with Ctrl.
        list.AllowDrop = true;
        list.SelectionMode = SelectionMode.Extended;
        list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        PlainList(list);
        // The header comes first, docked top; the list is the last child and fills the remaining
        // height.
        return Card(panel, new DockPanel { Children = { header, list } }, 10, 1);
    }

    /// <summary>
    /// Builds the centre column of the middle row, from top to bottom. First the BrariTec tab with
    /// the hold-to-stop and time buttons, then the cart wall header, then the cart pad grid.
    /// </summary>
    private UIElement BuildCartColumn()
    {
        // The glow is a closed four-point shape, 100 units wide at the top and 80 at the bottom.
        // It is stretched over the tab and blurred with a 20 px radius; it starts transparent and
        // takes no clicks.
        BrariTecTabGlow.Data = Geometry.Parse("M0,0 L100,0 L90,30 L10,30 Z");
        BrariTecTabGlow.Stretch = Stretch.Fill;
        BrariTecTabGlow.Opacity = 0;
        BrariTecTabGlow.IsHitTestVisible = false;
        BrariTecTabGlow.Effect = new BlurEffect { Radius = 20 };
        BrariTecTabGlow.SetResourceReference(Shapes.Shape.FillProperty, "BrariTec");

        // The hold fill starts at width 0 on the left of the stop button. Widening it fills the
        // button from the left while the text stays on top.
        StopHoldFill.HorizontalAlignment = HorizontalAlignment.Left;
        StopHoldFill.Width = 0;
        StopHoldFill.SetResourceReference(Border.BackgroundProperty, "BrariTecFill");
        Styled(StopBroadcastText, "Text", 12, FontWeights.Bold, "DRŽI ZA STOP EMITOVANJA");
        StopBroadcastText.HorizontalAlignment = HorizontalAlignment.Center;
        StopBroadcastText.VerticalAlignment = VerticalAlignment.Center;
        // Fill and text share one grid cell; zero padding and stretched content alignment let the
        // fill reach every edge of the button.
        StopBroadcastButton.Content = new Grid { Children = { StopHoldFill, StopBroadcastText } };
        StopBroadcastButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        StopBroadcastButton.VerticalContentAlignment = VerticalAlignment.Stretch;
        StopBroadcastButton.Padding = new Thickness(0);
        StopBroadcastButton.Height = 38;
        StopBroadcastButton.ToolTip = "Drži pritisnuto da zaustaviš program";
        StopBroadcastButton.SetResourceReference(StyleProperty, "Ui.Button");

        // The time button stacks TAČNO VREME over the mode text beside a 16 px glyph.
        Styled(TimeAnnounceModeText, "Text3", 10);
        var timeText = Column(Styled(new TextBlock(), "Text", 12, FontWeights.Bold, "TAČNO VREME"), TimeAnnounceModeText);
        timeText.VerticalAlignment = VerticalAlignment.Center;
        TimeAnnounceButton.Content = Row(Glyph(new TextBlock { Margin = new Thickness(0, 0, 8, 0) }, "\uE823", 16), timeText);
        TimeAnnounceButton.Height = 42;
        TimeAnnounceButton.Margin = new Thickness(0, 6, 0, 0);
        TimeAnnounceButton.ToolTip = "Klik: emituj tačno vreme · desni klik: preslušaj, podešavanja";
        TimeAnnounceButton.SetResourceReference(StyleProperty, "Ui.Button");

        // The tab has no top border and rounds only its bottom corners, so it hangs from the row
        // above.
        BrariTecTab.Child = Column(StopBroadcastButton, TimeAnnounceButton);
        BrariTecTab.Padding = new Thickness(26, 6, 26, 8);
        BrariTecTab.Margin = new Thickness(6, 0, 6, 0);
        BrariTecTab.CornerRadius = new CornerRadius(0, 0, 12, 12);
        BrariTecTab.BorderThickness = new Thickness(1, 0, 1, 1);
        BrariTecTab.SetResourceReference(Border.BackgroundProperty, "Elevated");
        BrariTecTab.SetResourceReference(Border.BorderBrushProperty, "Border");
        // The glow comes first in the grid and is drawn behind the tab.
        var tab = new Grid { Children = { BrariTecTabGlow, BrariTecTab } };
        DockPanel.SetDock(tab, Dock.Top);

        // Cart wall header: caption, selected slot and the pad colour (ApplySelectedCartColor).
        CartColorBox.Width = 120;
        CartColorBox.ToolTip = "Boja izabranog slota";
        Styled(CartwallInfoText, "Text3", 11).TextTrimming = TextTrimming.CharacterEllipsis;
        CartwallInfoText.VerticalAlignment = VerticalAlignment.Center;
        CartwallInfoText.Margin = new Thickness(8, 0, 8, 0);
        // The colour box is a fixed 120 px and docked right, and the caption is docked left. The
        // info text fills the space between them only because it is added to MasksHeader after
        // those two.
        DockPanel.SetDock(CartColorBox, Dock.Right);
        var caption = Caption("MASKE · CART");
        caption.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(caption, Dock.Left);
        MasksHeader.Children.Add(CartColorBox);
        MasksHeader.Children.Add(caption);
        MasksHeader.Children.Add(CartwallInfoText);
        MasksHeader.Margin = new Thickness(8, 8, 8, 4);
        DockPanel.SetDock(MasksHeader, Dock.Top);

        // Six rows by two columns give twelve equal pad cells.
        CartwallGrid.Rows = 6;
        CartwallGrid.Columns = 2;
        CartwallGrid.Margin = new Thickness(6, 0, 6, 0);
        // The loop casts every child to Button, so the grid must hold only buttons. Pads whose
        // content is a TextBlock get wrapped, centred, semibold text.
        foreach (Button pad in CartwallGrid.Children)
        {
            pad.Margin = new Thickness(3);
            pad.BorderThickness = new Thickness(2);
            pad.HorizontalContentAlignment = HorizontalAlignment.Center;
            pad.SetResourceReference(StyleProperty, "Ui.Button");
            if (pad.Content is TextBlock text)
            {
                text.TextWrapping = TextWrapping.Wrap;
                text.TextAlignment = TextAlignment.Center;
                text.FontWeight = FontWeights.SemiBold;
            }
        }
        // Tab and header dock top in that order, and the pad grid, added last, fills the rest of
        // the column.
        return new DockPanel { Children = { tab, MasksHeader, CartwallGrid } };
    }

    // ---------------------------------------------------------------- bottom row: library, encoder, master and mic, overview

    private UIElement BuildBottomRow(Button libraryMoreButton)
    {
        // Four cards in star proportions 1.5 : 1 : 1 : 1.2. In a 1410 px row the library gets 450
        // px, encoder and master 300 px each, and the overview 360 px.
        var grid = NewGrid("*", "1.5*,*,*,1.2*");
        grid.Children.Add(Place(BuildLibrary(libraryMoreButton), 0, 0));
        grid.Children.Add(Place(BuildEncoderCard(), 0, 1));
        grid.Children.Add(Place(BuildMasterAndMicCard(), 0, 2));
        grid.Children.Add(Place(BuildOverviewCard(), 0, 3));
        return grid;
    }

    private UIElement BuildLibrary(Button libraryMoreButton)
    {
        // The three library tabs are radio buttons in the LibraryTab group, so checking one
        // unchecks the others.
        LibraryTabMusic.Content = "Muzika";
        LibraryTabMasks.Content = "Maske";
        LibraryTabAds.Content = "Reklame";
        var tabs = Row(LibraryTabMusic, LibraryTabMasks, LibraryTabAds);
        foreach (var tab in new[] { LibraryTabMusic, LibraryTabMasks, LibraryTabAds })
        {
            tab.GroupName = "LibraryTab";
            tab.Margin = new Thickness(0, 0, 14, 0);
            tab.FontWeight = FontWeights.SemiBold;
            tab.VerticalContentAlignment = VerticalAlignment.Center;
        }
        // The extra button is docked right of the tabs, which fill the rest of the line.
        var head = DockRight(libraryMoreButton, tabs);
        head.Margin = new Thickness(0, 0, 0, 6);
        DockPanel.SetDock(head, Dock.Top);

        // All three lists allow extended selection, but only AdsList is made a drop target here.
        LibraryList.SelectionMode = SelectionMode.Extended;
        MaskList.SelectionMode = SelectionMode.Extended;
        AdsList.SelectionMode = SelectionMode.Extended;
        AdsList.AllowDrop = true;
        // Each library panel gets the same layout and differs only in its controls and
        // placeholder.
        LibraryPanel(LibraryPanelMusic, LibrarySearchBox, LibraryCountText, LibraryList, "Pretraži biblioteku…");
        LibraryPanel(LibraryPanelMasks, MaskSearchBox, MaskCountText, MaskList, "Pretraži maske…");
        LibraryPanel(LibraryPanelAds, AdsSearchBox, AdsCountText, AdsList, "Pretraži reklame…");
        // The music tab starts checked; LibraryTab_Checked switches the panels afterwards.
        LibraryPanelMasks.Visibility = Visibility.Collapsed;
        // The three panels share one grid cell; with masks and ads collapsed, only the music panel
        // shows at the start.
        LibraryPanelAds.Visibility = Visibility.Collapsed;
        var panels = new Grid { Children = { LibraryPanelMusic, LibraryPanelMasks, LibraryPanelAds } };
        return Card(new Border(), new DockPanel { Children = { head, panels } }, 10, 1);
    }

    /// <summary>
    /// Lays out two rows: the search box with its count on the right, then the list filling the
    /// rest. The placeholder is stored in the search box's Tag and also shown as its tooltip.
    /// </summary>
    private static void LibraryPanel(Grid panel, TextBox search, TextBlock count, ListBox list, string placeholder)
    {
        AddRows(panel, "Auto,*");
        search.Tag = placeholder;
        search.ToolTip = placeholder;
        search.Height = 28;
        search.VerticalContentAlignment = VerticalAlignment.Center;
        search.SetResourceReference(Control.BackgroundProperty, "Input");
        Styled(count, "Text3", 11).Margin = new Thickness(8, 0, 0, 0);
        count.VerticalAlignment = VerticalAlignment.Center;
        var top = DockRight(count, search);
        top.Margin = new Thickness(0, 0, 0, 4);
        panel.Children.Add(Place(top, 0));
        list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        PlainList(list);
        panel.Children.Add(Place(list, 1));
    }

    /// <summary>
    /// Builds the encoder card. It has a header with the state badge, five info rows, the listener
    /// count with its history bars, and the stream buttons docked at the bottom.
    /// </summary>
    private UIElement BuildEncoderCard()
    {
        // The state dot and text start in Text3, with OFFLINE as the text.
        EncoderStateDot.Width = EncoderStateDot.Height = 8;
        EncoderStateDot.Margin = new Thickness(0, 0, 6, 0);
        EncoderStateDot.VerticalAlignment = VerticalAlignment.Center;
        EncoderStateDot.SetResourceReference(Shapes.Shape.FillProperty, "Text3");
        EncoderStateBadge.BorderThickness = new Thickness(1);
        EncoderStateBadge.CornerRadius = new CornerRadius(10);
        EncoderStateBadge.Padding = new Thickness(8, 2, 8, 2);
        EncoderStateBadge.SetResourceReference(Border.BorderBrushProperty, "Border");
        EncoderStateBadge.Child = Row(EncoderStateDot, Styled(EncoderStateText, "Text3", 11, FontWeights.Bold, "OFFLINE"));
        var head = DockRight(EncoderStateBadge, Caption("STREAM · ENCODER"));

        // Five info rows of 19 px; CompactHeightLayout hides rows 3 and up when space is short.
        AddRows(EncoderInfoGrid, "19,19,19,19,19");
        // An 84 px label column and a star value column.
        EncoderInfoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        EncoderInfoGrid.ColumnDefinitions.Add(new ColumnDefinition());
        EncoderInfoGrid.Margin = new Thickness(0, 8, 0, 6);
        // Labels paired with their value blocks, in row order.
        var rows = new (string Label, TextBlock Value)[]
        {
            ("Server", EncoderServerText), ("Port", EncoderPortText), ("Format", EncoderFormatText),
            ("Vreme rada", EncoderUptimeText), ("Naslov", EncoderMetaText)
        };
        // Row i gets its label in column 0 and its value in column 1; each value starts as a dash
        // and trims with an ellipsis.
        for (var i = 0; i < rows.Length; i++)
        {
            EncoderInfoGrid.Children.Add(Place(Styled(new TextBlock(), "Text3", 11, null, rows[i].Label), i, 0));
            var value = Styled(rows[i].Value, "Text", 11, FontWeights.SemiBold, "—");
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            EncoderInfoGrid.Children.Add(Place(value, i, 1));
        }

        // The history bars are the first child of the panel holding the big count, so
        // CompactHeightLayout can hide them on the tightest level.
        ListenerHistoryBars.Width = 150;
        // The history bars fill a fixed 150 × 34 px area, docked right and aligned to the bottom
        // of the count.
        ListenerHistoryBars.Height = 34;
        ListenerHistoryBars.VerticalAlignment = VerticalAlignment.Bottom;
        DockPanel.SetDock(ListenerHistoryBars, Dock.Right);
        var count = Column(Styled(ListenersBigText, "Text", 26, FontWeights.Bold, "—"), Caption("SLUŠAOCI"));
        // The count column is added last and fills the space left of the bars.
        var listeners = new DockPanel { Children = { ListenerHistoryBars, count } };

        // Start and stop each show a 12 px glyph and a label; stop uses the danger style.
        StartStreamButton.Content = Row(Glyph(new TextBlock { Margin = new Thickness(0, 0, 6, 0) }, "\uE768", 12), new TextBlock { Text = "Pokreni stream" });
        StartStreamButton.SetResourceReference(StyleProperty, "Ui.Button.Primary");
        StopStreamButton.Content = Row(Glyph(new TextBlock { Margin = new Thickness(0, 0, 6, 0) }, "\uE71A", 12), new TextBlock { Text = "Zaustavi" });
        StopStreamButton.SetResourceReference(StyleProperty, "Ui.Button.Danger");
        // _encoderButtons follows Start and Stop in the same row.
        var buttons = Row(StartStreamButton, StopStreamButton, _encoderButtons);
        foreach (var button in new[] { StartStreamButton, StopStreamButton })
        {
            button.Height = 32;
            button.Margin = new Thickness(0, 0, 6, 0);
        }
        buttons.Margin = new Thickness(0, 8, 0, 0);
        // Docked at the bottom and added first, the buttons leave the body column to fill the
        // space above them.
        DockPanel.SetDock(buttons, Dock.Bottom);

        var body = Column(head, EncoderInfoGrid, listeners);
        return Card(new Border(), new DockPanel { Children = { buttons, body } }, 12, 1);
    }

    /// <summary>
    /// Builds the master card: processor badge, volume slider with its value and mute button, the
    /// processor air buttons, then the microphone section.
    /// </summary>
    private UIElement BuildMasterAndMicCard()
    {
        ProcessorBadge.BorderThickness = new Thickness(1);
        ProcessorBadge.CornerRadius = new CornerRadius(10);
        ProcessorBadge.Padding = new Thickness(8, 2, 8, 2);
        ProcessorBadge.Cursor = Cursors.Hand;
        ProcessorBadge.ToolTip = "Klik: otvori procesor";
        ProcessorBadge.SetResourceReference(Border.BorderBrushProperty, "Border");
        ProcessorBadge.Child = Styled(ProcessorBadgeText, "Text", 11, FontWeights.Bold);
        var head = DockRight(ProcessorBadge, Caption("MASTER · PROCESOR"));

        // Volume runs from 0 to 100. The value text starts at 100% and is a fixed 44 px,
        // right-aligned, so its changing digits do not move the slider.
        MasterVolumeSlider.Minimum = 0;
        MasterVolumeSlider.Maximum = 100;
        MasterVolumeSlider.VerticalAlignment = VerticalAlignment.Center;
        Styled(MasterVolumeText, "Text", 12, FontWeights.Bold, "100%").Width = 44;
        MasterVolumeText.TextAlignment = TextAlignment.Right;
        MasterVolumeText.VerticalAlignment = VerticalAlignment.Center;
        GlyphButton(MasterMuteButton, "\uE767", "Utišaj / vrati master");
        MasterMuteButton.Margin = new Thickness(6, 0, 0, 0);
        // Nested DockRight: mute at the far right, the value text left of it, and the slider
        // filling the rest.
        var master = DockRight(MasterMuteButton, DockRight(MasterVolumeText, MasterVolumeSlider));
        master.Margin = new Thickness(0, 8, 0, 6);
        // One row of two equal cells holds the processor buttons; the cast in the loop needs every
        // child to be a Button.
        ProcessorAirButtons.Columns = 2;
        ProcessorAirButtons.Rows = 1;
        foreach (Button button in ProcessorAirButtons.Children)
            button.Margin = new Thickness(0, 0, 4, 0);

        // Mic state defaults to OFF, and the PTT text follows the MIKROFON caption.
        Styled(MicStateText, "Text3", 11, FontWeights.Bold, "OFF");
        Styled(MicPttText, "Text3", 10).Margin = new Thickness(8, 0, 0, 0);
        var micHead = DockRight(MicStateText, Row(Caption("MIKROFON"), MicPttText));
        micHead.Margin = new Thickness(0, 10, 0, 4);
        // MicButtonText takes the button's foreground, which UpdateMicButtonVisual sets.
        MicButtonText.Text = "Mikrofon";
        MicButtonText.FontWeight = FontWeights.SemiBold;
        MicButtonText.VerticalAlignment = VerticalAlignment.Center;
        MicButton.Content = Row(Glyph(new TextBlock { Margin = new Thickness(0, 0, 8, 0) }, "\uE720", 16), MicButtonText);
        MicButton.Height = 36;
        MicButton.BorderThickness = new Thickness(1);
        MicButton.SetResourceReference(StyleProperty, "Ui.Button");
        Styled(DuckingChipText, "Text3", 10).Margin = new Thickness(0, 4, 0, 0);
        MicDeviceCombo.Margin = new Thickness(0, 4, 0, 0);
        MicDeviceCombo.ToolTip = "Ulazni uređaj mikrofona";
        Styled(LineInStatusText, "Text3", 10).Margin = new Thickness(0, 4, 0, 0);
        LineInStatusText.TextTrimming = TextTrimming.CharacterEllipsis;

        // The card's contents stack from top to bottom in this order.
        return Card(new Border(), Column(head, master, ProcessorAirButtons, micHead, MicButton, DuckingChipText, MicDeviceCombo, LineInStatusText), 12, 1);
    }

    /// <summary>
    /// Builds the overview card: status badge, a four-row label and value grid, action buttons,
    /// then the messages caption and a list that fills the rest.
    /// </summary>
    private UIElement BuildOverviewCard()
    {
        ProgramStatusDot.Width = ProgramStatusDot.Height = 8;
        ProgramStatusDot.Margin = new Thickness(0, 0, 6, 0);
        ProgramStatusDot.VerticalAlignment = VerticalAlignment.Center;
        ProgramStatusDot.SetResourceReference(Shapes.Shape.FillProperty, "Text3");
        ProgramStatusBadge.BorderThickness = new Thickness(1);
        ProgramStatusBadge.SetResourceReference(Border.BorderBrushProperty, "Border");
        Chip(ProgramStatusBadge, Row(ProgramStatusDot, Styled(ProgramStatusText, "Text2", 11, FontWeights.Bold)), null);
        ProgramStatusBadge.CornerRadius = new CornerRadius(10);
        var head = DockRight(ProgramStatusBadge, Caption("PREGLED PROGRAMA"));
        DockPanel.SetDock(head, Dock.Top);

        // A 74 px label column and a star value column, with rows SADA, SLEDEĆE, ENERGIJA and
        // BLOK.
        var info = NewGrid("Auto,Auto,Auto,Auto", "74,*");
        info.Margin = new Thickness(0, 6, 0, 4);
        info.Children.Add(Place(Caption("SADA"), 0, 0));
        info.Children.Add(Place(Styled(OverviewNowText, "Text", 12, FontWeights.SemiBold, "—"), 0, 1));
        info.Children.Add(Place(Caption("SLEDEĆE"), 1, 0));
        info.Children.Add(Place(Styled(OverviewNextText, "Text2", 12, null, "—"), 1, 1));
        OverviewNowText.TextTrimming = OverviewNextText.TextTrimming = TextTrimming.CharacterEllipsis;
        // The three 16 × 6 px energy segments start in Surface2.
        foreach (var seg in new[] { EnergySeg1, EnergySeg2, EnergySeg3 })
        {
            seg.Width = 16;
            seg.Height = 6;
            seg.CornerRadius = new CornerRadius(2);
            seg.Margin = new Thickness(0, 0, 3, 0);
            seg.VerticalAlignment = VerticalAlignment.Center;
            seg.SetResourceReference(Border.BackgroundProperty, "Surface2");
        }
        Styled(EnergyValueText, "Text2", 11).Margin = new Thickness(5, 0, 0, 0);
        info.Children.Add(Place(Caption("ENERGIJA"), 2, 0));
        info.Children.Add(Place(Row(EnergySeg1, EnergySeg2, EnergySeg3, EnergyValueText), 2, 1));
        info.Children.Add(Place(Caption("BLOK"), 3, 0));
        // The block text uses the Info brush and a hand cursor, marking it as a click target.
        Styled(NextBlockText, "Info", 12, FontWeights.SemiBold, "—").TextTrimming = TextTrimming.CharacterEllipsis;
        NextBlockText.Cursor = Cursors.Hand;
        NextBlockText.ToolTip = "Klik: reklamni blokovi";
        info.Children.Add(Place(NextBlockText, 3, 1));
        DockPanel.SetDock(info, Dock.Top);

        // Each action is a glyph plus a label; the time button names Ctrl+T in its tooltip.
        EmitTimeButton.Content = Row(Glyph(new TextBlock { Margin = new Thickness(0, 0, 6, 0) }, "\uE823", 12), new TextBlock { Text = "Vreme" });
        EmitTimeButton.ToolTip = "Emituj tačno vreme (Ctrl+T)";
        AutoTimeToggle.Content = Styled(AutoTimeText, "Text", 11, null, "Auto");
        AutoTimeToggle.ToolTip = "Automatsko tačno vreme";
        AssistantSuggestButton.Content = Row(Glyph(new TextBlock { Margin = new Thickness(0, 0, 6, 0) }, "\uEA80", 12), new TextBlock { Text = "Predlog" });
        AssistantSuggestButton.ToolTip = "Postavi predlog asistenta kao sledeću";
        // A WrapPanel moves buttons to a new line when the card is too narrow for all three.
        var actions = new WrapPanel { Children = { EmitTimeButton, AutoTimeToggle, AssistantSuggestButton } };
        foreach (Control button in actions.Children)
        {
            button.Height = 30;
            button.Margin = new Thickness(0, 0, 6, 4);
            button.Padding = new Thickness(10, 0, 10, 0);
            // The theme's button styles target Button, so the toggle keeps the default look.
            if (button is Button) button.SetResourceReference(StyleProperty, "Ui.Button.Small");
        }
        // Head, info, actions and the messages caption dock top in that order; SystemMessagesList
        // is added last and fills what remains.
        DockPanel.SetDock(actions, Dock.Top);

        var messagesHead = DockRight(_messageButtons, Caption("PORUKE"));
        messagesHead.Margin = new Thickness(0, 4, 0, 2);
        DockPanel.SetDock(messagesHead, Dock.Top);
        SystemMessagesList.ClipToBounds = true;
        return Card(new Border(), new DockPanel { Children = { head, info, actions, messagesHead, SystemMessagesList } }, 12, 1);
    }

    // ---------------------------------------------------------------- status bar, scheduler overlay, popups, legacy host

    private UIElement BuildStatusBar()
    {
        // The scheduler status text gets a hand cursor and tooltip as the click target for
        // scheduling.
        SchedulerStatusText.Cursor = Cursors.Hand;
        SchedulerStatusText.ToolTip = "Klik: zakazivanje";
        // Left group: CPU, RAM, disk and scheduler status. Right group: counters, station footer
        // and version.
        var left = Row(Styled(CpuText, "Text3", 11), Styled(RamText, "Text3", 11), Styled(DiskText, "Text3", 11), Styled(SchedulerStatusText, "Text2", 11));
        var right = Row(Styled(StatusCountersText, "Text3", 11), Styled(StationFooterText, "Text2", 11, FontWeights.SemiBold), Styled(AppVersionText, "Text3", 11));
        // Every text gets a 16 px right margin. The bar's right padding is 0, so that margin is
        // the only gap after the version text.
        foreach (FrameworkElement text in left.Children.Cast<FrameworkElement>().Concat(right.Children.Cast<FrameworkElement>()))
            text.Margin = new Thickness(0, 0, 16, 0);
        // The right group is docked right and the left group fills; a 1 px top border separates
        // the bar from the content.
        var bar = new Border { Padding = new Thickness(12, 5, 0, 5), BorderThickness = new Thickness(0, 1, 0, 0), Child = DockRight(right, left) };
        bar.SetResourceReference(Border.BackgroundProperty, "Elevated");
        bar.SetResourceReference(Border.BorderBrushProperty, "Border");
        return bar;
    }

    /// <summary>
    /// Builds the scheduler card as a seven-row grid: header, source, mode fields, days, hours,
    /// item buttons and the timer list. The card is centred and shadowed on a dimmed overlay.
    /// </summary>
    private UIElement BuildSchedulerOverlay()
    {
        var head = DockRight(_schedulerHeaderButtons, Row(Styled(new TextBlock(), "Text", 18, FontWeights.Bold, "ZAKAZIVANJE"), Styled(SchedulerCountText, "Text3", 12)));
        SchedulerCountText.Margin = new Thickness(12, 0, 0, 0);
        SchedulerCountText.VerticalAlignment = VerticalAlignment.Center;

        // The source box is read-only, 28 px high, on the Input background; its buttons sit to its
        // right.
        SchedulerSourceBox.IsReadOnly = true;
        SchedulerSourceBox.Height = 28;
        SchedulerSourceBox.VerticalContentAlignment = VerticalAlignment.Center;
        SchedulerSourceBox.SetResourceReference(Control.BackgroundProperty, "Input");
        _schedulerSourceButtons.Margin = new Thickness(8, 0, 0, 0);
        // The block that "Reklamni blok" takes is chosen in this list.
        PlainList(BlocksList);
        // MaxHeight 96 makes the block list scroll instead of pushing the rest of the card down.
        BlocksList.MaxHeight = 96;
        BlocksList.Margin = new Thickness(0, 6, 0, 0);
        var source = Column(Styled(SchedulerSourceTypeText, "Text3", 11, FontWeights.SemiBold, "Izvor"), DockRight(_schedulerSourceButtons, SchedulerSourceBox), BlocksList);

        // The four mode radios form the SchedulerMode group, so only one can be checked.
        SchedulerModeOff.Content = "Isključen";
        SchedulerModeOnce.Content = "Jednom";
        SchedulerModeDaily.Content = "Dnevno";
        SchedulerModeHourly.Content = "Satno";
        foreach (var mode in new[] { SchedulerModeOff, SchedulerModeOnce, SchedulerModeDaily, SchedulerModeHourly })
        {
            mode.GroupName = "SchedulerMode";
            mode.Margin = new Thickness(0, 0, 12, 0);
            mode.VerticalAlignment = VerticalAlignment.Center;
        }
        // Time starts at 08:00:00; the tooltip gives HH:mm:ss, or mm:ss for hourly mode.
        SchedulerDatePicker.Width = 130;
        SchedulerTimeBox.Width = 90;
        SchedulerTimeBox.Text = "08:00:00";
        SchedulerTimeBox.ToolTip = "HH:mm:ss (satno: mm:ss)";
        SchedulerTimeBox.VerticalContentAlignment = VerticalAlignment.Center;
        SchedulerActionBox.Width = 260;
        SchedulerSuspendBox.Content = "Suspendovano";
        SchedulerMaskBox.Content = "Preko muzike (maska)";
        // Captions and fields share one WrapPanel, so the line wraps when the card narrows.
        var modes = new WrapPanel
        {
            Children =
            {
                FieldCaption("Režim"), SchedulerModeOff, SchedulerModeOnce, SchedulerModeDaily, SchedulerModeHourly,
                FieldCaption("Datum"), SchedulerDatePicker, FieldCaption("Vreme"), SchedulerTimeBox,
                FieldCaption("Akcija"), SchedulerActionBox, SchedulerSuspendBox, SchedulerMaskBox
            }
        };
        // This loop runs after the per-mode settings above, so its 0,4,10,4 margin replaces the
        // one set on the mode radios.
        foreach (FrameworkElement child in modes.Children)
        {
            child.Margin = new Thickness(0, 4, 10, 4);
            child.VerticalAlignment = VerticalAlignment.Center;
        }

        // The day row starts with its caption, and the seven boxes are appended after it.
        var days = Row(FieldCaption("Dani"));
        var dayBoxes = new[] { DayMon, DayTue, DayWed, DayThu, DayFri, DaySat, DaySun };
        var dayNames = new[] { "Pon", "Uto", "Sre", "Čet", "Pet", "Sub", "Ned" };
        // dayBoxes and dayNames are paired by index; both have seven entries, starting with DayMon
        // and Pon.
        for (var i = 0; i < dayBoxes.Length; i++)
        {
            dayBoxes[i].Content = dayNames[i];
            // Every day and hour starts checked, as in the schedule dialogs, so a new timer fires.
            dayBoxes[i].IsChecked = true;
            dayBoxes[i].Margin = new Thickness(0, 0, 10, 0);
            days.Children.Add(dayBoxes[i]);
        }
        days.Margin = new Thickness(0, 4, 0, 4);

        // Twelve columns put the 24 hour boxes in two rows of twelve.
        var hours = new UniformGrid { Columns = 12 };
        var hourBoxes = new[] { Hour00, Hour01, Hour02, Hour03, Hour04, Hour05, Hour06, Hour07, Hour08, Hour09, Hour10, Hour11,
            Hour12, Hour13, Hour14, Hour15, Hour16, Hour17, Hour18, Hour19, Hour20, Hour21, Hour22, Hour23 };
        for (var i = 0; i < hourBoxes.Length; i++)
        {
            // Labels are two-digit hours formatted with the invariant culture: 0 becomes 00, 9
            // becomes 09, 23 stays 23.
            hourBoxes[i].Content = i.ToString("00", CultureInfo.InvariantCulture);
            hourBoxes[i].IsChecked = true;
            hourBoxes[i].Margin = new Thickness(0, 2, 6, 2);
            hours.Children.Add(hourBoxes[i]);
        }
        var hoursRow = DockLeft(FieldCaption("Sati"), hours);

        _schedulerItemButtons.Margin = new Thickness(0, 8, 0, 6);
        PlainList(SchedulerList);
        // Six Auto rows and one star row. Parts are placed by index, so the timer list, seventh,
        // lands in the star row and takes the remaining height.
        var body = NewGrid("Auto,Auto,Auto,Auto,Auto,Auto,*", "*");
        var parts = new UIElement[] { head, source, modes, days, hoursRow, _schedulerItemButtons, SchedulerList };
        for (var i = 0; i < parts.Length; i++)
            body.Children.Add(Place(parts[i], i));
        source.Margin = new Thickness(0, 10, 0, 4);

        // The card has 18 px padding, is at most 980 px wide with 40 px side margins, and casts a
        // black shadow.
        var card = Card(new Border(), body, 18, 1);
        card.MaxWidth = 980;
        card.Margin = new Thickness(40, 24, 40, 24);
        card.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = .5, Color = Colors.Black };
        SchedulerOverlay.Child = card;
        // The overlay brush is black at alpha 0x99, about 60 % opacity; it starts collapsed.
        SchedulerOverlay.Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));
        SchedulerOverlay.Visibility = Visibility.Collapsed;
        return SchedulerOverlay;
    }

    /// <summary>
    /// Configures the global search and format clock popups; BuildLayout adds both to RootGrid
    /// right after this call.
    /// </summary>
    private void BuildPopups(FrameworkElement clockPanel)
    {
        // Global search (Ctrl+K): box, hint and hits; Enter and Esc are handled by
        // GlobalSearchBox_PreviewKeyDown.
        GlobalSearchBox.Height = 34;
        // The search box is taller and uses a larger font than the other inputs; Tag holds its
        // placeholder text.
        GlobalSearchBox.FontSize = 15;
        GlobalSearchBox.VerticalContentAlignment = VerticalAlignment.Center;
        GlobalSearchBox.Tag = "Traži u biblioteci, listama, reklamama i maskama…";
        GlobalSearchBox.SetResourceReference(Control.BackgroundProperty, "Input");
        Styled(GlobalSearchHintText, "Text3", 11, null, "Enter: izvrši · ↑↓: izbor · Esc: zatvori").Margin = new Thickness(0, 6, 0, 6);
        GlobalSearchResultsList.MaxHeight = 360;
        GlobalSearchResultsList.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        PlainList(GlobalSearchResultsList);
        // The search glyph docks left of the box, with the hint and results below; the popup card
        // is 640 px wide.
        GlobalSearchPopup.Child = PopupCard(Column(DockLeft(Glyph(new TextBlock { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center }, "\uE721", 18), GlobalSearchBox),
            GlobalSearchHintText, GlobalSearchResultsList), 640);
        // The popup centres over the whole root grid. StaysOpen false closes it on a click
        // outside. AllowsTransparency lets the card's rounded corners and shadow show over the
        // window.
        GlobalSearchPopup.PlacementTarget = RootGrid;
        GlobalSearchPopup.Placement = PlacementMode.Center;
        GlobalSearchPopup.StaysOpen = false;
        GlobalSearchPopup.AllowsTransparency = true;

        // Format clock of the current hour, drawn on a 192 x 192 canvas by DrawFormatClock.
        FormatClockCanvas.Width = FormatClockCanvas.Height = 192;
        FormatClockCanvas.Margin = new Thickness(0, 8, 0, 8);
        Styled(FormatClockTitleText, "Text", 13, FontWeights.Bold);
        Styled(ClockToTopText, "Text2", 12);
        Styled(ClockGapText, "Warn", 11).TextWrapping = TextWrapping.Wrap;
        ClockGapText.Visibility = Visibility.Collapsed;
        // The 232 px card, less 14 px padding and 1 px border on each side, leaves 202 px of
        // width, enough for the 192 px canvas.
        FormatClockPopup.Child = PopupCard(Column(FormatClockTitleText, FormatClockCanvas, ClockToTopText, ClockGapText), 232);
        // This popup is anchored below clockPanel and closes on an outside click, like the search
        // popup.
        FormatClockPopup.PlacementTarget = clockPanel;
        FormatClockPopup.Placement = PlacementMode.Bottom;
        FormatClockPopup.StaysOpen = false;
        FormatClockPopup.AllowsTransparency = true;
    }

    /// <summary>
    /// Wraps popup content in a fixed-width card with rounded corners, the Elevated background, a
    /// BorderStrong edge and a drop shadow. The 12 px margin leaves room inside the popup for the
    /// shadow around the card.
    /// </summary>
    private static Border PopupCard(UIElement child, double width)
    {
        var card = new Border
        {
            Width = width,
            Padding = new Thickness(14),
            Margin = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = child,
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .55, Color = Colors.Black }
        };
        card.SetResourceReference(Border.BackgroundProperty, "Elevated");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderStrong");
        return card;
    }

    /// <summary>The legacy controls keep their state for the code that still reads them, in a
    /// host that is never shown.</summary>
    private UIElement BuildLegacyHost()
    {
        // The seek fill goes inside its track and the ticker text inside its scroller before the
        // outer elements join the host.
        SeekBarTrackA.Child = SeekFillA;
        AiTickerScroll.Content = AiTickerText;
        // An element can have only one parent. These elements are not placed anywhere else in this
        // layout, and adding one that already had a parent would throw.
        foreach (UIElement element in new UIElement[]
        {
            SeekBarTrackA, SeekKnobA, SliderA, SliderB, EngineStatusText, StreamEndpointText, StreamStatusText,
            NowPlayingA, TimeTextA, NowPlayingB, TimeTextB, VuRight, AiStatusText, AiTickerStateText, AiMessageText,
            AiLastActionText, AiStreamStatusText, AiNowNextText, AiEnergyText, AiTickerScroll, StatusText, CountTextA,
            CountTextB, FooterText, SearchABox, SearchBBox, MainDeviceBox, CueDeviceBox, BlockItemsList,
            BlockInfoText
        })
            LegacyHost.Children.Add(element);
        // Collapsed, the host takes no layout space and draws nothing, while its children keep the
        // values set on them.
        LegacyHost.Visibility = Visibility.Collapsed;
        return LegacyHost;
    }

    // ---------------------------------------------------------------- item templates

    private void ApplyItemTemplates()
    {
        // The playlist row has six columns: number, state chip, type chip, artist and title
        // caption, start time and duration. Triggers that set the same property apply in order and
        // the later one wins. IsMissing, placed last, therefore overrides any RowState chip and
        // the 0.55 Played opacity; a row both played and missing ends at 0.6. TypeKey MUZIKA hides
        // the type chip; REKLAMA, MASKA and VREME recolour it; any other key keeps the Type.Music
        // brushes.
        var playlistRow = ParseTemplate("""
            <Grid x:Name="Row" Height="30" Background="Transparent">
              <Grid.ColumnDefinitions>
                <ColumnDefinition Width="36"/><ColumnDefinition Width="Auto"/><ColumnDefinition Width="Auto"/>
                <ColumnDefinition Width="*"/><ColumnDefinition Width="Auto"/><ColumnDefinition Width="50"/>
              </Grid.ColumnDefinitions>
              <TextBlock Text="{Binding NumberText}" VerticalAlignment="Center" Foreground="{DynamicResource Text3}" FontFamily="{DynamicResource Font.Mono}"/>
              <Border x:Name="State" Grid.Column="1" CornerRadius="3" Padding="5,1" Margin="0,0,6,0" VerticalAlignment="Center" Visibility="Collapsed">
                <TextBlock x:Name="StateText" FontSize="10" FontWeight="Bold" Foreground="{DynamicResource OnFill}"/>
              </Border>
              <Border x:Name="Type" Grid.Column="2" CornerRadius="3" BorderThickness="1" Padding="5,0" Margin="0,0,6,0" VerticalAlignment="Center" BorderBrush="{DynamicResource Type.Music}">
                <TextBlock x:Name="TypeText" Text="{Binding TypeText}" FontSize="10" FontWeight="SemiBold" Foreground="{DynamicResource Type.Music}"/>
              </Border>
              <TextBlock x:Name="Caption" Grid.Column="3" VerticalAlignment="Center" TextTrimming="CharacterEllipsis" Foreground="{DynamicResource Text}"><Run Text="{Binding ArtistText, Mode=OneWay}" FontWeight="SemiBold"/><Run Text="{Binding ArtistSeparator, Mode=OneWay}" Foreground="{DynamicResource Text3}"/><Run Text="{Binding TitleText, Mode=OneWay}"/></TextBlock>
              <TextBlock Grid.Column="4" Text="{Binding StartTimeText}" Margin="8,0,0,0" VerticalAlignment="Center" Foreground="{DynamicResource Text3}" FontFamily="{DynamicResource Font.Mono}"/>
              <TextBlock Grid.Column="5" Text="{Binding DurationText}" VerticalAlignment="Center" TextAlignment="Right" Foreground="{DynamicResource Text2}" FontFamily="{DynamicResource Font.Mono}"/>
            </Grid>
            <DataTemplate.Triggers>
              <DataTrigger Binding="{Binding TypeKey}" Value="MUZIKA"><Setter TargetName="Type" Property="Visibility" Value="Collapsed"/></DataTrigger>
              <DataTrigger Binding="{Binding TypeKey}" Value="REKLAMA"><Setter TargetName="Type" Property="BorderBrush" Value="{DynamicResource Type.Ad}"/><Setter TargetName="TypeText" Property="Foreground" Value="{DynamicResource Type.Ad}"/></DataTrigger>
              <DataTrigger Binding="{Binding TypeKey}" Value="MASKA"><Setter TargetName="Type" Property="BorderBrush" Value="{DynamicResource Type.Mask}"/><Setter TargetName="TypeText" Property="Foreground" Value="{DynamicResource Type.Mask}"/></DataTrigger>
              <DataTrigger Binding="{Binding TypeKey}" Value="VREME"><Setter TargetName="Type" Property="BorderBrush" Value="{DynamicResource Type.Time}"/><Setter TargetName="TypeText" Property="Foreground" Value="{DynamicResource Type.Time}"/></DataTrigger>
              <DataTrigger Binding="{Binding IsCurrent}" Value="True"><Setter TargetName="Caption" Property="FontWeight" Value="Bold"/></DataTrigger>
              <DataTrigger Binding="{Binding RowState}" Value="Played"><Setter TargetName="Row" Property="Opacity" Value="0.55"/></DataTrigger>
              <DataTrigger Binding="{Binding RowState}" Value="BrariTec"><Setter TargetName="State" Property="Visibility" Value="Visible"/><Setter TargetName="State" Property="Background" Value="{DynamicResource BrariTecFill}"/><Setter TargetName="StateText" Property="Text" Value="{DynamicResource RowText.BrariTec}"/><Setter TargetName="Caption" Property="FontWeight" Value="Bold"/></DataTrigger>
              <DataTrigger Binding="{Binding RowState}" Value="Paused"><Setter TargetName="State" Property="Visibility" Value="Visible"/><Setter TargetName="State" Property="Background" Value="{DynamicResource Warn}"/><Setter TargetName="StateText" Property="Text" Value="{DynamicResource RowText.Paused}"/></DataTrigger>
              <DataTrigger Binding="{Binding RowState}" Value="Next"><Setter TargetName="State" Property="Visibility" Value="Visible"/><Setter TargetName="State" Property="Background" Value="{DynamicResource Info}"/><Setter TargetName="StateText" Property="Text" Value="{DynamicResource RowText.Next}"/></DataTrigger>
              <DataTrigger Binding="{Binding RowState}" Value="Ready"><Setter TargetName="State" Property="Visibility" Value="Visible"/><Setter TargetName="State" Property="Background" Value="{DynamicResource ReadyFill}"/><Setter TargetName="StateText" Property="Text" Value="{DynamicResource RowText.Ready}"/></DataTrigger>
              <DataTrigger Binding="{Binding IsMissing}" Value="True"><Setter TargetName="Row" Property="Opacity" Value="0.6"/><Setter TargetName="State" Property="Visibility" Value="Visible"/><Setter TargetName="State" Property="Background" Value="{DynamicResource WarnFill}"/><Setter TargetName="StateText" Property="Text" Value="{DynamicResource RowText.Missing}"/></DataTrigger>
            </DataTemplate.Triggers>
            """);
        // One parsed template instance serves both lists.
        ListA.ItemTemplate = playlistRow;
        ListB.ItemTemplate = playlistRow;

        // Library rows are 34 px high, with the title over the folder on the left and an extension
        // chip on the right.
        LibraryList.ItemTemplate = ParseTemplate("""
            <Grid Height="34">
              <Grid.ColumnDefinitions><ColumnDefinition Width="*"/><ColumnDefinition Width="Auto"/></Grid.ColumnDefinitions>
              <StackPanel VerticalAlignment="Center">
                <TextBlock Text="{Binding Title}" TextTrimming="CharacterEllipsis" Foreground="{DynamicResource Text}"/>
                <TextBlock Text="{Binding Folder}" FontSize="10" TextTrimming="CharacterEllipsis" Foreground="{DynamicResource Text3}"/>
              </StackPanel>
              <Border Grid.Column="1" CornerRadius="3" Padding="5,0" Margin="6,0,0,0" VerticalAlignment="Center" Background="{DynamicResource Surface2}">
                <TextBlock Text="{Binding Extension}" FontSize="10" FontWeight="SemiBold" Foreground="{DynamicResource Text2}"/>
              </Border>
            </Grid>
            """);

        // AdListRow: a column per field; the status chip and countdown carry the row's brushes.
        AdsList.View = (GridView)XamlReader.Parse($$"""
            <GridView xmlns="{{PresentationXmlns}}">
              <GridViewColumn Header="#" Width="34" DisplayMemberBinding="{Binding IndexText}"/>
              <GridViewColumn Header="Naziv" Width="220" DisplayMemberBinding="{Binding DisplayName}"/>
              <GridViewColumn Header="Trajanje" Width="64" DisplayMemberBinding="{Binding DurationText}"/>
              <GridViewColumn Header="Status" Width="130">
                <GridViewColumn.CellTemplate><DataTemplate>
                  <Border CornerRadius="3" Padding="6,1" Background="{Binding StatusBrush}" HorizontalAlignment="Left">
                    <TextBlock Text="{Binding StatusText}" FontSize="11" FontWeight="SemiBold" Foreground="{Binding StatusTextBrush}"/>
                  </Border>
                </DataTemplate></GridViewColumn.CellTemplate>
              </GridViewColumn>
              <GridViewColumn Header="Sledeće" Width="110" DisplayMemberBinding="{Binding NextPlayText}"/>
              <GridViewColumn Header="Za" Width="80">
                <GridViewColumn.CellTemplate><DataTemplate>
                  <TextBlock Text="{Binding CountdownText}" FontWeight="SemiBold" Foreground="{Binding CountdownBrush}"/>
                </DataTemplate></GridViewColumn.CellTemplate>
              </GridViewColumn>
            </GridView>
            """);

        // Each history bar takes its height and opacity from its item and is aligned to the
        // bottom, so the bars grow upward.
        ListenerHistoryBars.ItemTemplate = ParseTemplate("""
            <Border Height="{Binding Height}" Opacity="{Binding Opacity}" VerticalAlignment="Bottom" Margin="1,0" CornerRadius="1" Background="{DynamicResource Info}"/>
            """);
        // The $$ raw string interpolates only {{…}}, so single-brace markup such as bindings stays
        // literal, as in the ads GridView above. A one-row UniformGrid gives every bar an equal
        // share of the 150 px width; 30 items get 5 px each, 3 px of bar after the 1 px side
        // margins.
        ListenerHistoryBars.ItemsPanel = (ItemsPanelTemplate)XamlReader.Parse($$"""<ItemsPanelTemplate xmlns="{{PresentationXmlns}}"><UniformGrid Rows="1"/></ItemsPanelTemplate>""");

        // Message rows show a coloured dot, the time, then the message; as the last child, the
        // message fills the rest and trims.
        SystemMessagesList.ItemTemplate = ParseTemplate("""
            <DockPanel Margin="0,1">
              <Ellipse Width="7" Height="7" Margin="0,0,6,0" VerticalAlignment="Center" Fill="{Binding Dot}"/>
              <TextBlock Text="{Binding Time}" Margin="0,0,8,0" FontSize="11" Foreground="{DynamicResource Text3}" FontFamily="{DynamicResource Font.Mono}"/>
              <TextBlock Text="{Binding Message}" FontSize="11" TextTrimming="CharacterEllipsis" Foreground="{DynamicResource Text}"/>
            </DockPanel>
            """);
    }

    /// <summary>
    /// The standard WPF presentation namespace, needed as the default xmlns on every root that
    /// XamlReader parses.
    /// </summary>
    private const string PresentationXmlns = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

    /// <summary>
    /// Wraps body in a DataTemplate root that declares the default and x: namespaces, so bodies may
    /// use x:Name and DataTemplate.Triggers. body is inserted as a value, so its braces are not
    /// read as interpolation holes. Malformed markup makes XamlReader.Parse throw while the layout
    /// is being built.
    /// </summary>
    private static DataTemplate ParseTemplate(string body) => (DataTemplate)XamlReader.Parse(
        $"<DataTemplate xmlns=\"{PresentationXmlns}\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">{body}</DataTemplate>");

    // ---------------------------------------------------------------- small builders

    /// <summary>A glyph-only button (icon font); the tooltip says what it does.</summary>
    private static Button GlyphButton(Button button, string glyph, string toolTip)
    {
        // The glyph is the button's string content; setting Font.Icon on the button makes that
        // content render in the icon font.
        button.Content = glyph;
        button.ToolTip = toolTip;
        button.SetResourceReference(StyleProperty, "Ui.Button.Icon");
        button.SetResourceReference(FontFamilyProperty, "Font.Icon");
        return button;
    }

    /// <summary>A small button with a glyph and a text label.</summary>
    private static Button LabeledButton(Button button, string glyph, string text)
    {
        // New TextBlocks are created on each call, so no two buttons share their glyph or label
        // blocks.
        button.Content = GlyphAndText(new TextBlock(), new TextBlock(), glyph, text);
        button.Margin = new Thickness(0, 0, 6, 0);
        button.SetResourceReference(StyleProperty, "Ui.Button.Small");
        return button;
    }

    /// <summary>A playlist toolbar button; Tag "A" or "B" is read by SideFromTag.</summary>
    private static Button ToolbarButton(Button button, string glyph, string text, string toolTip, string side)
    {
        // Adds the tooltip and the side tag on top of LabeledButton's content, margin and small
        // style.
        LabeledButton(button, glyph, text);
        button.ToolTip = toolTip;
        button.Tag = side;
        return button;
    }

    /// <summary>Glyph (style Ui.Glyph, which CompactListToolbar keeps) followed by a label that it
    /// may fold away.</summary>
    private static StackPanel GlyphAndText(TextBlock glyphBlock, TextBlock textBlock, string glyph, string text)
    {
        // The glyph is 14 px, with 6 px before the label; both are centred vertically.
        Glyph(glyphBlock, glyph, 14).Margin = new Thickness(0, 0, 6, 0);
        textBlock.Text = text;
        textBlock.VerticalAlignment = VerticalAlignment.Center;
        return Row(glyphBlock, textBlock);
    }

    /// <summary>
    /// Sets text, size and centring as local values, then the Ui.Glyph style and the Font.Icon
    /// family by resource reference. Local values take precedence over the style's setters, so the
    /// size and font set here win.
    /// </summary>
    private static TextBlock Glyph(TextBlock block, string glyph, double size)
    {
        block.Text = glyph;
        block.FontSize = size;
        block.VerticalAlignment = VerticalAlignment.Center;
        block.SetResourceReference(StyleProperty, "Ui.Glyph");
        block.SetResourceReference(TextBlock.FontFamilyProperty, "Font.Icon");
        return block;
    }

    /// <summary>
    /// Weight and text change only when given, so a call without them keeps what the block already
    /// has. Size is always set, and the foreground follows brushKey through the theme. Returns the
    /// block so calls can be nested.
    /// </summary>
    private static TextBlock Styled(TextBlock block, string brushKey, double size, FontWeight? weight = null, string? text = null)
    {
        block.FontSize = size;
        if (weight.HasValue) block.FontWeight = weight.Value;
        if (text != null) block.Text = text;
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    /// <summary>
    /// Creates a new caption block for captions that need no field.
    /// </summary>
    private static TextBlock Caption(string text) => Caption(new TextBlock(), text);

    /// <summary>
    /// Captions are 11 px SemiBold in Text3.
    /// </summary>
    private static TextBlock Caption(TextBlock block, string text) => Styled(block, "Text3", 11, FontWeights.SemiBold, text);

    /// <summary>
    /// A caption that precedes a field: centred vertically, with 8 px before the field.
    /// </summary>
    private static TextBlock FieldCaption(string text)
    {
        var caption = Caption(text);
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.Margin = new Thickness(0, 0, 8, 0);
        return caption;
    }

    /// <summary>
    /// Rounds and pads an existing Border into a chip and sets its child. A null backgroundKey
    /// leaves the background as it was, which the type badge and the program status badge rely on.
    /// </summary>
    private static Border Chip(Border chip, UIElement child, string? backgroundKey)
    {
        chip.CornerRadius = new CornerRadius(4);
        chip.Padding = new Thickness(7, 2, 7, 2);
        chip.VerticalAlignment = VerticalAlignment.Center;
        if (backgroundKey != null) chip.SetResourceReference(Border.BackgroundProperty, backgroundKey);
        chip.Child = child;
        return chip;
    }

    /// <summary>
    /// Gives an existing Border the common card look: 12 px corners, a 4 px outer margin, the
    /// Elevated background and the Border brush. The caller sets padding and border width, and
    /// passes new Border() when no field needs the card.
    /// </summary>
    private static Border Card(Border card, UIElement child, double padding, double borderThickness)
    {
        card.Child = child;
        card.Padding = new Thickness(padding);
        card.Margin = new Thickness(4);
        card.CornerRadius = new CornerRadius(12);
        card.BorderThickness = new Thickness(borderThickness);
        card.SetResourceReference(Border.BackgroundProperty, "Elevated");
        card.SetResourceReference(Border.BorderBrushProperty, "Border");
        return card;
    }

    /// <summary>
    /// Removes the list's border and background and takes the text brush from the theme.
    /// </summary>
    private static void PlainList(ListBox list)
    {
        list.BorderThickness = new Thickness(0);
        list.Background = Brushes.Transparent;
        list.SetResourceReference(ForegroundProperty, "Text");
        // Rows trim to the width; the ads grid keeps its columns and scrolls instead.
        if (list is not ListView)
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
    }

    /// <summary>
    /// Builds a horizontal StackPanel of the given children in order; no child may already have a
    /// parent.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Builds a vertical StackPanel; children keep their own heights and stretch to the panel's
    /// width unless aligned otherwise.
    /// </summary>
    private static StackPanel Column(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// right is docked and added first. fill, as the last child, takes the rest, because a
    /// DockPanel fills with its last child by default.
    /// </summary>
    private static DockPanel DockRight(UIElement right, UIElement fill)
    {
        DockPanel.SetDock(right, Dock.Right);
        return new DockPanel { Children = { right, fill } };
    }

    /// <summary>
    /// Works like DockRight, with the docked element on the left.
    /// </summary>
    private static DockPanel DockLeft(UIElement left, UIElement fill)
    {
        DockPanel.SetDock(left, Dock.Left);
        return new DockPanel { Children = { left, fill } };
    }

    /// <summary>
    /// Sets row, column and both spans on every call, so a later Place resets the spans to 1 unless
    /// they are given. Returns the element with its own type so calls can be nested.
    /// </summary>
    private static T Place<T>(T element, int row, int column = 0, int rowSpan = 1, int columnSpan = 1) where T : UIElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetRowSpan(element, rowSpan);
        Grid.SetColumnSpan(element, columnSpan);
        return element;
    }

    /// <summary>
    /// Creates a grid from comma-separated row and column lists in the format Length reads.
    /// </summary>
    private static Grid NewGrid(string rows, string columns)
    {
        var grid = new Grid();
        AddRows(grid, rows);
        // Pieces are split on commas without trimming. A piece with a leading space, such as "
        // Auto" or " *", misses the Auto and single-star cases and makes double.Parse throw.
        // Length reads "*" as 1 star, "1.5*" as 1.5 stars and a plain number as pixels. It parses
        // with the invariant culture, so a dot decimal works under any system culture.
        foreach (var length in columns.Split(','))
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Length(length) });
        return grid;
    }

    /// <summary>
    /// Appends rows; on a grid that already has rows, such as RootGrid, the new rows follow the
    /// existing ones.
    /// </summary>
    private static void AddRows(Grid grid, string rows)
    {
        foreach (var length in rows.Split(','))
            grid.RowDefinitions.Add(new RowDefinition { Height = Length(length) });
    }

    /// <summary>"Auto", "*", "1.5*" or a pixel count.</summary>
    private static GridLength Length(string text) => text == "Auto" ? GridLength.Auto
        : text.EndsWith('*') ? new GridLength(text.Length == 1 ? 1 : double.Parse(text[..^1], CultureInfo.InvariantCulture), GridUnitType.Star)
        : new GridLength(double.Parse(text, CultureInfo.InvariantCulture));
}
