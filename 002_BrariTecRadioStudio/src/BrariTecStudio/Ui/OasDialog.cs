using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BrariTecStudio.Ui;

// Samostalni modal u stilu aplikacije (OasWindow): ikona u boji naglaska,
// poruka i akciona dugmad. Statička Show metoda ima isti potpis kao
// MessageBox.Show, pa se u pozivajućem kodu menja samo ime klase. Kada poziv
// ne navede roditelja, uzima se aktivni ili glavni prozor aplikacije.
public static class OasDialog
{
    // Veza ka lokalizaciji — postavlja je pokretač aplikacije.
    // Ostaje null kad niko nije povezan.
    public static Func<string, string>? Translate { get; set; }

    // Kad je postavljen, dijalog se ne prikazuje modalno nego se pripremljeni
    // prozor predaje ovom pozivu.
    public static Action<Window>? Snapshot { get; set; }

    // Kanonski potpis MessageBox.Show(text, caption, button, image).
    public static MessageBoxResult Show(string text, string caption = "",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => Show(null, text, caption, buttons, image, defaultResult);

    /// <summary>
    /// Resolves an owner, builds the themed window and returns the clicked button's value, or a
    /// value that depends on the button set when the dialog is closed without a click.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string text, string caption = "",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var app = System.Windows.Application.Current;
        var dispatcher = app?.Dispatcher;
        // Callers on background threads are marshalled to the UI thread synchronously, so the
        // caller still gets the real result back.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => Show(owner, text, caption, buttons, image, defaultResult));
        }

        // Falls back to the active window first, then the main window; both can be null during
        // startup, and the dialog then opens centered on screen.
        owner ??= System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                  ?? System.Windows.Application.Current?.MainWindow;
        if (owner is not null && !owner.IsVisible)
        {
            // Nevidljiv prozor ne može biti vlasnik dijaloga; tada se dijalog
            // prikazuje samostalno, iznad ostalih prozora.
            owner = null;
        }

        // Vrednost koja ostaje ako se dijalog zatvori bez klika na dugme.
        var result = buttons switch
        {
            MessageBoxButton.OK => MessageBoxResult.OK,
            MessageBoxButton.YesNo => MessageBoxResult.No,
            _ => MessageBoxResult.Cancel,
        };
        // Escape and the close box must produce the same value, so the close-without-click value
        // is also used to pick the button that gets IsCancel.
        var cancelResult = result;

        // image → glif ikone i ključ boje naglaska.
        (string? icon, string accentKey) = image switch
        {
            MessageBoxImage.Error => (IconError, "BrariTec"),
            MessageBoxImage.Warning => (IconWarn, "Warn"),
            MessageBoxImage.Question => (IconQuestion, "Info"),
            MessageBoxImage.Information => (IconInfo, "Info"),
            _ => ((string?)null, "Info"),
        };

        // Topmost only when there is no owner, so an ownerless dialog cannot open hidden behind
        // other windows.
        var win = new Window
        {
            Title = string.IsNullOrWhiteSpace(caption) ? "BrariTec Studio" : T(caption),
            Width = 480,
            MinHeight = 160,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owner,
            Topmost = owner == null,
        };
        // Applies the app window style before any TryFindResource call below, so theme brushes and
        // styles resolve from this window.
        OasWindow.Apply(win, true);

        // Unutrašnji deo: ikona i poruka.
        var body = new Grid { Margin = new Thickness(20, 18, 20, 18) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition());

        if (icon is not null)
        {
            // Falls back to a fixed blue when the accent key is missing from the theme.
            var accent = (Brush)win.TryFindResource(accentKey) ?? Brushes.DodgerBlue;
            var badge = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top,
                BorderBrush = accent, BorderThickness = new Thickness(1.5),
                Child = new TextBlock
                {
                    Text = icon, FontFamily = (FontFamily)(win.TryFindResource("Font.Icon") ?? new FontFamily("Segoe MDL2 Assets")),
                    FontSize = 16, Foreground = accent,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            body.Children.Add(badge);
        }

        var message = new TextBlock
        {
            Text = T(text), TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, LineHeight = 20,
        };
        // The font size is set after the style, so the explicit 13.5 wins over any size the style
        // sets.
        if (win.TryFindResource("Ui.Text") is Style textStyle) message.Style = textStyle;
        message.FontSize = 13.5;
        Grid.SetColumn(message, 1);
        body.Children.Add(message);

        // Dugmad, svako vraća svoju vrednost i zatvara dijalog.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Buttons are added left to right inside a right-aligned panel, so the last one added sits
        // at the far right.
        void Add(string label, MessageBoxResult value, string styleKey)
        {
            var b = new Button { Content = T(label), MinWidth = 96, Margin = new Thickness(8, 0, 0, 0) };
            if (win.TryFindResource(styleKey) is Style s) b.Style = s;
            // Setting DialogResult closes the modal; result is captured by the closure and read
            // after ShowDialog returns.
            b.Click += (_, _) => { result = value; win.DialogResult = true; };
            actions.Children.Add(b);
        }
        // For Error and Warning, Yes is styled as a danger action; OK stays primary in every case.
        var dangerish = image is MessageBoxImage.Error or MessageBoxImage.Warning;
        var primaryKey = dangerish ? "Ui.Button.Danger" : "Ui.Button.Primary";
        switch (buttons)
        {
            // OK and any unlisted button value both end up with a single OK button.
            default:
                Add("U redu", MessageBoxResult.OK, "Ui.Button.Primary");
                break;
            case MessageBoxButton.OKCancel:
                Add("Otkaži", MessageBoxResult.Cancel, "Ui.Button");
                Add("U redu", MessageBoxResult.OK, "Ui.Button.Primary");
                break;
            case MessageBoxButton.YesNo:
                Add("Ne", MessageBoxResult.No, "Ui.Button");
                Add("Da", MessageBoxResult.Yes, primaryKey);
                break;
            case MessageBoxButton.YesNoCancel:
                Add("Otkaži", MessageBoxResult.Cancel, "Ui.Button");
                Add("Ne", MessageBoxResult.No, "Ui.Button");
                Add("Da", MessageBoxResult.Yes, primaryKey);
                break;
        }

        // Tastatura: Enter = podrazumevano dugme, Escape traži otkazivanje.
        var created = actions.Children.OfType<Button>().ToArray();
        // Vrednost dugmeta se izvodi iz prevedenog natpisa, pa radi i kad je
        // prevod uključen.
        MessageBoxResult ResultOf(Button b)
        {
            // Compares the displayed content against the same translated labels, so T must be
            // stable between calls. Any label that is not Yes, No or Cancel maps to OK.
            return b.Content as string == T("Da") ? MessageBoxResult.Yes :
                   b.Content as string == T("Ne") ? MessageBoxResult.No :
                   b.Content as string == T("Otkaži") ? MessageBoxResult.Cancel :
                   MessageBoxResult.OK;
        }
        // When defaultResult is None or matches no button, the rightmost button becomes the
        // default, which is Yes or OK here.
        var defaultButton = created.FirstOrDefault(b => ResultOf(b) == defaultResult)
                            ?? created.Last();
        defaultButton.IsDefault = true;
        // With only OK, the close value is OK and no Cancel exists, so the OK button gets both
        // IsDefault and IsCancel.
        var cancelButton = created.FirstOrDefault(b => ResultOf(b) == cancelResult);
        if (cancelButton is not null) cancelButton.IsCancel = true;

        var footer = new Border { Child = actions };
        if (win.TryFindResource("Ui.ActionBar") is Style barStyle) footer.Style = barStyle;

        // Dock: dugmad su prirepljena za dno prozora, a poruka zauzima ostatak
        // visine.
        var content = new DockPanel();
        // The footer is added before the body so the docked bar takes the bottom, and the body, as
        // the last child, fills the rest.
        DockPanel.SetDock(footer, Dock.Bottom);
        content.Children.Add(footer);
        content.Children.Add(body);
        win.Content = content;
        win.Loaded += (_, _) => defaultButton.Focus();

        // In snapshot mode the window is never shown and the close-without-click value is
        // returned.
        if (Snapshot is not null) { Snapshot(win); return result; }

        win.ShowDialog();
        return result;
    }

    // Glifovi iz Segoe MDL2 Assets opsega.
    private const string IconError = "\uE783";
    private const string IconWarn = "\uE7BA";
    private const string IconQuestion = "\uE9CE";
    private const string IconInfo = "\uE946";

    // Hook za lokalizaciju (postavlja ga pokretač aplikacije).
    // Kad nema postavljene veze, T() vraća tekst kakav jeste.
    internal static string T(string s) => Translate?.Invoke(s) ?? s;
}
