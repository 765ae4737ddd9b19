/*
 * Holds the app's theme and builds small styled WPF elements from it. The theme is a set of shared
 * brushes plus application resources, switched between a dark and a light palette. Apply writes
 * each palette colour into its static brush, so elements already holding that brush repaint. It
 * also stores a frozen copy under the entry's key in Application.Current.Resources, then raises
 * ThemeChanged. The static constructor applies the dark palette on first use of Kit. The layout
 * helpers overwrite or extend their children's margins to create gaps, and Ghost and Pills look up
 * the "Ghost" and "Pill" styles in application resources, which throws if they are absent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Cinder.Core;

namespace Cinder.Ui;

/// <summary>The theme and the tiny widgets the pages are built from.</summary>
public static class Kit
{
    /// <summary>
    /// A settable callback taking a string; it stays null until assigned, so any call must allow
    /// for null.
    /// </summary>
    public static Action<string>? Navigate;

    /// <summary>
    /// These brushes are created unfrozen and are only recoloured, never replaced, so every element
    /// already holding one follows a theme switch.
    /// </summary>
    public static readonly SolidColorBrush Bg = new(), Side = new(), Panel = new(), Panel2 = new(), Line = new(),
        Fg = new(), Dim = new(), Faint = new(), Accent = new(), Good = new(), Watch = new(), Bad = new(), Blue = new(), Grey = new();

    /// <summary>
    /// Each entry pairs a resource key with its brush and its dark and light hex colours; entries
    /// with a null brush only produce an application resource.
    /// </summary>
    private static readonly (string Key, SolidColorBrush Brush, string Dark, string Light)[] Palette =
    {
        ("Bg", Bg, "#141110", "#F8F5F2"),
        ("Side", Side, "#191514", "#FDFBF9"),
        ("Panel", Panel, "#201B19", "#FFFFFF"),
        ("Panel2", Panel2, "#2D2623", "#F0EAE5"),
        ("Line", Line, "#3D3430", "#E0D6CF"),
        ("Fg", Fg, "#F3EEEA", "#2A211C"),
        ("Dim", Dim, "#B3A69E", "#6F6159"),
        ("Faint", Faint, "#84776F", "#9C8E85"),
        ("Accent", Accent, "#FF8A4C", "#D9480F"),
        ("Good", Good, "#3CCB7F", "#1A9A57"),
        ("Watch", Watch, "#F0B429", "#B37400"),
        ("Bad", Bad, "#EF5B5B", "#D23F3F"),
        ("Blue", Blue, "#5AA9FF", "#2271D1"),
        ("Grey", Grey, "#8E817A", "#9C8E85"),
        ("OnAccent", null!, "#2B1204", "#FFFFFF"),
        ("AccentHover", null!, "#FFA570", "#E8590C"),
        ("Selected", null!, "#3A2418", "#FFE8DB"),
        ("Hover", null!, "#261F1C", "#F3EDE8"),
        ("Input", null!, "#141110", "#FFFFFF"),
        ("Thumb", null!, "#554842", "#D2C6BE"),
    };

    /// <summary>
    /// Starts true to match the dark palette the static constructor applies.
    /// </summary>
    public static bool IsDark { get; private set; } = true;
    /// <summary>Fires after the palette has changed.</summary>
    public static event Action? ThemeChanged;

    /// <summary>
    /// Runs before Kit is first used; if no Application exists yet, only the static brushes are
    /// coloured.
    /// </summary>
    static Kit() => Apply(dark: true);

    /// <summary>Switch between the light and the dark palette, updating every brush and resource in one go.</summary>
    public static void Apply(bool dark)
    {
        IsDark = dark;
        foreach (var (key, brush, darkHex, lightHex) in Palette)
        {
            // Parses "#RRGGBB" into an opaque colour; a malformed string would throw and stop the
            // loop partway.
            var color = (Color)ColorConverter.ConvertFromString(dark ? darkHex : lightHex);
            // Null-brush entries skip this and only update the resource dictionary.
            if (brush is not null) brush.Color = color;
            // Each switch stores a new frozen brush under the key, replacing the previous entry
            // rather than recolouring it.
            if (Application.Current is not null) Application.Current.Resources[key] = Frozen(color);
        }
        // Raised only after every entry is updated, so handlers see the complete palette; frozen
        // copies made by Alpha do not follow the switch and must be rebuilt here.
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Follow the theme word: "dark" or "light" are fixed, and "auto" — or anything else — tracks Windows.
    /// </summary>
    public static void ApplyTheme(string theme) =>
        Apply(theme == "dark" || (theme != "light" && !SystemIsLight()));

    /// <summary>On when Windows' own app theme is light.</summary>
    private static bool SystemIsLight()
    {
        // Any failure reading the registry falls through to false, which selects the dark palette.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // The value is read as a DWORD; a missing key, a missing value or a non-integer value
            // all count as not light.
            return key?.GetValue("AppsUseLightTheme") is int light && light != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// A frozen brush can no longer change, so it is a fixed snapshot of the colour.
    /// </summary>
    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// Copies the brush's current RGB with a new alpha, e.g. alpha 38 gives about 15% opacity
    /// (38/255); the result is frozen and ignores later theme switches.
    /// </summary>
    public static SolidColorBrush Alpha(SolidColorBrush b, byte a) =>
        Frozen(Color.FromArgb(a, b.Color.R, b.Color.G, b.Color.B));

    // ----- a label -----

    public static TextBlock T(string text, double size = 13, System.Windows.Media.Brush? fg = null, bool bold = false, bool wrap = false) => new()
    {
        Text = text, FontSize = size, Foreground = fg ?? Fg,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>
    /// Uppercased with the invariant culture, so the result does not depend on the user's locale.
    /// </summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(), FontSize = 11, Foreground = Dim,
        FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10),
    };

    // ----- a panel -----

    public static Border Card(UIElement child, double pad = 16) => new()
    {
        Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(pad), Child = child,
    };

    /// <summary>
    /// Puts a caption above the body inside one card.
    /// </summary>
    public static Border Titled(string title, UIElement body)
    {
        var p = new StackPanel();
        p.Children.Add(Caption(title));
        p.Children.Add(body);
        return Card(p);
    }

    /// <summary>
    /// Adds the gap to the existing top margin of every child but the first, e.g. gap 8 on a top
    /// margin of 4 gives 12; non-FrameworkElement children get no gap.
    /// </summary>
    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var s = new StackPanel();
        for (var k = 0; k < kids.Length; k++)
        {
            if (k > 0 && kids[k] is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + gap, fe.Margin.Right, fe.Margin.Bottom);
            s.Children.Add(kids[k]);
        }
        return s;
    }

    /// <summary>A row of children sharing the width with a gap between them.</summary>
    public static Grid Row(double gap, double[]? weights, params UIElement[] kids)
    {
        var g = new Grid();
        for (var k = 0; k < kids.Length; k++)
        {
            // Null weights give equal star widths; otherwise weights needs at least one entry per
            // child or indexing fails.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights is null ? 1 : weights[k], GridUnitType.Star) });
            // Each inner side gets half the gap so neighbours end up a full gap apart, e.g. three
            // children with gap 14 get (0,0,7,0), (7,0,7,0), (7,0,0,0); any existing margin is
            // overwritten.
            if (kids[k] is FrameworkElement fe)
                fe.Margin = new Thickness(k == 0 ? 0 : gap / 2, 0, k == kids.Length - 1 ? 0 : gap / 2, 0);
            Grid.SetColumn(kids[k], k);
            g.Children.Add(kids[k]);
        }
        return g;
    }

    /// <summary>
    /// Equal-width columns with a 14-unit gap.
    /// </summary>
    public static Grid Row(params UIElement[] kids) => Row(14, null, kids);

    public static StackPanel Across(double gap, params UIElement[] kids)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                // Every child, including the last, gets the gap as its right margin, replacing any
                // margin it had.
                fe.Margin = new Thickness(0, 0, gap, 0);
            }
            s.Children.Add(k);
        }
        return s;
    }

    /// <summary>
    /// Wraps each Stat in a card and spreads them across one equal-width row.
    /// </summary>
    public static Grid Tiles(params Stat[] stats) => Row(stats.Select(s => (UIElement)Card(s)).ToArray());

    public static Ellipse Dot(System.Windows.Media.Brush fill, double size = 10) =>
        new() { Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// The tinted background is a frozen alpha copy, so it keeps the old colour after a theme
    /// switch while the text brush updates.
    /// </summary>
    public static Border Chip(string text, SolidColorBrush color) => new()
    {
        Background = Alpha(color, 38), CornerRadius = new CornerRadius(9),
        Padding = new Thickness(9, 2, 9, 3), HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = color },
    };

    // ----- buttons and inputs -----

    public static Button Ghost(string text) => new()
    {
        Content = text, Style = (Style)Application.Current.FindResource("Ghost"),
    };

    public static CheckBox Check(string text) => new()
    {
        Content = text, Foreground = Fg, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>A row of pill buttons, one of which is picked at a time.</summary>
    public static StackPanel Pills((string Label, int Value)[] options, int initial, Action<int> pick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh group name per call keeps separate pill rows in one window from unchecking each
        // other.
        var group = Guid.NewGuid().ToString();
        foreach (var (label, value) in options)
        {
            // IsChecked is set before the Checked handler is attached, so the initial pick does
            // not call pick; if no value equals initial, none is checked.
            var r = new RadioButton
            {
                Content = label, Style = (Style)Application.Current.FindResource("Pill"),
                GroupName = group, IsChecked = value == initial, Tag = value,
            };
            // The lambda captures this iteration's value, so each button reports its own option.
            r.Checked += (_, _) => pick(value);
            row.Children.Add(r);
        }
        return row;
    }

    /// <summary>An icon from Segoe MDL2 Assets.</summary>
    public static TextBlock Glyph(string code, double size = 16, System.Windows.Media.Brush? fg = null) => new()
    {
        Text = code, FontFamily = new FontFamily("Segoe MDL2 Assets"),
        FontSize = size, Foreground = fg ?? Dim, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A search box with its hint drawn over it while it's empty.</summary>
    public static Grid Search(TextBox box, string hint, double width)
    {
        var label = T(hint, 12, Faint);
        // Lets clicks pass through the hint to the text box underneath.
        label.IsHitTestVisible = false;
        label.Margin = new Thickness(10, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        box.TextAlignment = TextAlignment.Left;
        // The hint is shown only while the box text is empty.
        box.TextChanged += (_, _) => label.Visibility = box.Text == "" ? Visibility.Visible : Visibility.Collapsed;

        var g = new Grid { Width = width, HorizontalAlignment = HorizontalAlignment.Left };
        // The label is added after the box so it draws on top of it.
        g.Children.Add(box);
        g.Children.Add(label);
        return g;
    }

    // ----- dialogs -----

    public static bool Confirm(DependencyObject from, string question) =>
        MessageBox.Show(Window.GetWindow(from), question, "Cinder", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK;

    /// <summary>Show a result in a one-line note — green on success, dim when cancelled, red on failure.</summary>
    public static void Say(TextBlock note, ActionResult result)
    {
        // Ok takes precedence over Cancelled; anything else is shown as a failure.
        note.Foreground = result.Ok ? Good : result.Cancelled ? Dim : Bad;
        note.Text = result.Message;
        note.Visibility = Visibility.Visible;
    }

    /// <summary>Ask where to save a CSV file, offering the name with today's date; null when cancelled.</summary>
    public static string? AskCsvFile(string name)
    {
        // Suggests the given name followed by today's local date in year-month-day form.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{name}-{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV file (*.csv)|*.csv",
            DefaultExt = ".csv",
        };
        // ShowDialog returns a nullable bool; only an explicit true yields a path.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
