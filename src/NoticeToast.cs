/*
 * Shows short-lived notification cards in one borderless, transparent, topmost WPF window pinned
 * to a corner of the primary monitor's work area. Show moves itself onto the UI thread and creates
 * the window on first use. It builds a card whose Tag keeps its recolourable parts, puts the card
 * at the edge nearest the corner and trims the column to four. It then fades older cards,
 * repositions and shows the window, animates the entry and starts a six-second expiry timer. These
 * steps share static state: the window, the card column, the corner and the theme flag.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SydaZa;

/// <summary>
/// Notification toasts: glass cards stacked in a corner of the primary screen.
/// </summary>
public static class NoticeToast
{
    public enum Corners { TopRight, TopLeft, BottomRight, BottomLeft }

    /// <summary>
    /// Measured per card from when Expire starts its timer. A card clicked or trimmed earlier still
    /// gets its tick, which finds it gone and does nothing.
    /// </summary>
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(6);

    // Older cards fade further, so recency reads at a glance.
    private static readonly double[] StackOpacity = { 1.0, 0.96, 0.9, 0.8 };
    /// <summary>
    /// Show drops the oldest cards once the column holds more than this many.
    /// </summary>
    private const int MaxCards = 4;

    // One window on the primary monitor's work area; the corner picks where it sits.
    private static Window? _win;
    private static StackPanel? _cards;
    private static Corners _corner = Corners.TopRight;
    /// <summary>
    /// Both are derived from _corner, so changing the corner changes card order, fade ranks, slide
    /// direction and placement together.
    /// </summary>
    private static bool AtTop => _corner is Corners.TopRight or Corners.TopLeft;
    private static bool AtLeft => _corner is Corners.TopLeft or Corners.BottomLeft;

    /// <summary>
    /// Only these exact lowercase hyphenated names match. Any other text, including null, gives
    /// null, and Show treats null as keeping the current corner.
    /// </summary>
    public static Corners? ParseCorner(string? name) => name switch
    {
        "top-right" => Corners.TopRight, "top-left" => Corners.TopLeft,
        "bottom-right" => Corners.BottomRight, "bottom-left" => Corners.BottomLeft,
        _ => null
    };

    private static void SetCorner(Corners c)
    {
        if (c == _corner) return;
        // AtTop still reads the old corner here, so flipped is true only for a top/bottom change.
        // For example, TopRight to BottomLeft flips, but TopRight to TopLeft does not.
        var flipped = AtTop != (c == Corners.TopRight || c == Corners.TopLeft);
        _corner = c;
        if (_cards is null || _cards.Children.Count == 0) return;
        // Top/bottom is a reordering of the column; left/right needs nothing.
        if (flipped)
        {
            // The children are copied out and re-added in reverse so the newest card moves to the
            // edge nearest the new corner.
            var items = new UIElement[_cards.Children.Count];
            _cards.Children.CopyTo(items, 0);
            _cards.Children.Clear();
            for (var i = items.Length - 1; i >= 0; i--) _cards.Children.Add(items[i]);
        }
        // Runs after _corner is updated because both methods read AtTop and AtLeft.
        Restack(); Place();
    }

    /// <summary>
    /// Follows the app theme; changing it repaints the cards already on screen.
    /// </summary>
    private static bool _dark = true;

    /// <summary>
    /// Setting the same value does nothing. The repaint goes through the dispatcher because the
    /// cards belong to the UI thread. Without an Application only the flag changes, and later cards
    /// still pick it up in PaintCard.
    /// </summary>
    public static bool Dark
    {
        get => _dark;
        set
        {
            if (_dark == value) return;
            _dark = value;
            var app = Application.Current;
            if (app is null) return;
            if (app.Dispatcher.CheckAccess()) Recolour();
            else app.Dispatcher.BeginInvoke(Recolour);
        }
    }

    private sealed record Palette(Color Glass, Color Tile, Color Edge, Color Text, Color Muted, Color Accent, Color Shadow, double ShadowOpacity);

    // A near-black rather than pure black, so the card reads as a raised tile.
    private static readonly Palette DarkPalette = new(
        Hex(0xD1, "#111114"), Hex(0xFF, "#141418"), Hex(0xFF, "#26262C"),
        Hex(0xFF, "#F2F2F4"), Hex(0xFF, "#9A9AA4"), Hex(0xFF, "#6D4AFF"), Colors.Black, 0.6);
    private static readonly Palette LightPalette = new(
        Hex(0xD1, "#FFFFFF"), Hex(0xFF, "#F0F0F3"), Hex(0xFF, "#D3D3DB"),
        Hex(0xFF, "#141417"), Hex(0xFF, "#52525C"), Hex(0xFF, "#6440F0"), Hex(0xFF, "#141417"), 0.16);

    /// <summary>
    /// Requires card.Tag to be a CardParts, since the forced cast throws otherwise. Each call
    /// creates fresh frozen brushes from the current palette.
    /// </summary>
    private static void PaintCard(Border card)
    {
        var p = _dark ? DarkPalette : LightPalette;
        var parts = (CardParts)card.Tag!;
        card.Background = Paint(p.Glass);
        card.BorderBrush = Paint(p.Edge);
        parts.Tile.Background = Paint(p.Tile);
        parts.Bell.Stroke = Paint(p.Accent);
        parts.Title.Foreground = Paint(p.Text);
        if (parts.Detail is not null) parts.Detail.Foreground = Paint(p.Muted);
        parts.Shadow.Color = p.Shadow;
        parts.Shadow.Opacity = p.ShadowOpacity;
    }

    /// <summary>
    /// Keeps references to the inner elements so a theme change can repaint a card without walking
    /// its visual tree.
    /// </summary>
    private sealed record CardParts(Border Tile, Path Bell, TextBlock Title, TextBlock? Detail, DropShadowEffect Shadow);

    private static void Recolour()
    {
        // Does nothing before the first toast, because the column does not exist yet.
        if (_cards is null) return;
        foreach (var child in _cards.Children)
            if (child is Border card && card.Tag is CardParts) PaintCard(card);
    }

    /// <summary>
    /// Follows the system client-area animation setting. When it is off, cards appear and disappear
    /// without sliding or fading.
    /// </summary>
    private static bool Animate => SystemParameters.ClientAreaAnimation;

    /// <summary>Parses a #rrggbb colour and applies the given alpha.</summary>
    private static Color Hex(byte alpha, string rgb)
    {
        var c = (Color)ColorConverter.ConvertFromString(rgb);
        // The given alpha replaces any parsed alpha. For example, Hex(0xD1, "#111114") gives an
        // ARGB colour of D1,11,11,14, a mostly opaque glass.
        c.A = alpha;
        return c;
    }

    private static SolidColorBrush Paint(Color c)
    {
        var b = new SolidColorBrush(c);
        // A frozen brush cannot change and needs no change tracking.
        b.Freeze();
        return b;
    }

    private static Geometry Frozen(string d)
    {
        var g = Geometry.Parse(d);
        g.Freeze();
        return g;
    }

    /// <summary>
    /// A bell glyph on a 16px grid.
    /// </summary>
    private static readonly Geometry Bell = Frozen(
        "M4 6.5a4 4 0 0 1 8 0c0 4.25 1.75 5.5 1.75 5.5H2.25S4 10.75 4 6.5 "
        + "M6.75 13.75a1.45 1.45 0 0 0 2.5 0");

    /// <summary>Shows a toast on the UI thread; click dismisses it and runs <paramref name="onClick"/>.</summary>
    public static void Show(string title, string detail, Action? onClick, Corners? corner = null)
    {
        var app = Application.Current;
        // Without a running Application there is no UI thread, so the toast is silently dropped.
        if (app is null) return;
        if (!app.Dispatcher.CheckAccess())
        {
            // Calls from other threads queue the same call on the UI thread and return at once.
            app.Dispatcher.BeginInvoke(() => Show(title, detail, onClick, corner));
            return;
        }
        try
        {
            EnsureWindow();
            if (corner is { } c) SetCorner(c);
            // Declared before BuildCard so the click handler can capture the card. It is assigned
            // before any click can arrive.
            FrameworkElement card = null!;
            card = BuildCard(string.IsNullOrWhiteSpace(title) ? "SydaZa" : title, detail ?? "",
                () =>
                {
                    Remove(card);
                    onClick?.Invoke();
                });
            // New toasts take the top edge when at the top corners, else the bottom edge.
            if (AtTop) _cards!.Children.Insert(0, card);
            else _cards!.Children.Add(card);
            // The oldest card is at the end of the column for top corners and at index 0 for
            // bottom corners. For example, a fifth card at TopRight removes index 4. Trimmed cards
            // bypass Remove, so their timers later find them gone.
            while (_cards.Children.Count > MaxCards)
                _cards.Children.RemoveAt(AtTop ? _cards.Children.Count - 1 : 0);
            // Restack must come before Enter, because Enter fades in to the opacity Restack gives
            // the card. Place must follow the insert so it measures the new column.
            Restack();
            Place();
            Enter(card);
            Expire(card);
        }
        catch
        {
            // Notifications must never crash the host app.
        }
    }

    private static FrameworkElement BuildCard(string title, string detail, Action click)
    {
        // Icon tile: a tile holding a bell.
        var bell = new Path
        {
            Data = Bell,
            StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        // The Viewbox scales the bell's 16-unit canvas to 20 px inside the 40 px tile.
        var tile = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Child = new Viewbox
            {
                Width = 20,
                Height = 20,
                Child = new Canvas { Width = 16, Height = 16, Children = { bell } }
            }
        };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        text.Children.Add(titleBlock);
        TextBlock? detailBlock = null;
        // A blank detail leaves Detail null in CardParts, and PaintCard skips it.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            detailBlock = new TextBlock
            {
                Text = detail,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            };
            text.Children.Add(detailBlock);
        }

        var row = new DockPanel();
        DockPanel.SetDock(tile, Dock.Left);
        row.Children.Add(tile);
        row.Children.Add(text);

        // A direction of 270 with a depth of 8 casts the shadow downward.
        var shadow = new DropShadowEffect
        {
            BlurRadius = 32,
            ShadowDepth = 8,
            Direction = 270
        };
        // The fixed width lets the text blocks trim with an ellipsis. Enter casts RenderTransform
        // to TranslateTransform, so that transform type must stay.
        var card = new Border
        {
            Width = 340,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 5, 0, 5),
            BorderThickness = new Thickness(1),
            Effect = shadow,
            Child = row,
            Cursor = Cursors.Hand,
            RenderTransform = new TranslateTransform()
        };
        card.Tag = new CardParts(tile, bell, titleBlock, detailBlock, shadow);
        PaintCard(card);
        // Screen readers get the title, plus the detail when there is one.
        AutomationProperties.SetName(card, string.IsNullOrWhiteSpace(detail) ? title : $"{title}. {detail}");
        card.MouseLeftButtonUp += (_, e) =>
        {
            // Marks the event handled so it does not go on to other handlers.
            e.Handled = true;
            click();
        };
        return card;
    }

    /// <summary>
    /// Fades each card by its depth from the newest one.
    /// </summary>
    private static void Restack()
    {
        var n = _cards!.Children.Count;
        for (var i = 0; i < n; i++)
        {
            // Rank 0 is the newest card. For example, with three cards at a bottom corner, index 2
            // gets rank 0 and opacity 1.0, and index 0 gets rank 2 and opacity 0.9. Ranks of 3 or
            // more stay at 0.8.
            var rank = AtTop ? i : n - 1 - i;
            _cards.Children[i].Opacity = StackOpacity[Math.Min(rank, StackOpacity.Length - 1)];
        }
    }

    private static void Enter(FrameworkElement el)
    {
        if (!Animate) return;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Slide in vertically while fading in.
        ((TranslateTransform)el.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(AtTop ? -12 : 12, 0, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = ease
            });
        // FillBehavior.Stop drops the animated value when it ends, so the card shows its local
        // opacity again and later Restack calls can change it.
        el.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, el.Opacity, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop });
    }

    private static void Expire(FrameworkElement el)
    {
        // Each card gets its own timer, so cards expire independently.
        var t = new DispatcherTimer { Interval = ShowFor };
        t.Tick += (_, _) =>
        {
            // Stopped at once so each card's timer ticks only once.
            t.Stop();
            // The card may already be gone through a click or trimming.
            if (!_cards!.Children.Contains(el)) return;
            if (!Animate)
            {
                Remove(el);
                return;
            }
            // Fades from the current opacity to 0 over 250 ms. The card is only removed when the
            // fade completes.
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
            fadeOut.Completed += (_, _) => Remove(el);
            el.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        };
        t.Start();
    }

    private static void Remove(FrameworkElement el)
    {
        // The guard lets both a click and the fade-out's Completed handler call this for the same
        // card. The second call does nothing.
        if (_cards is null || _win is null || !_cards.Children.Contains(el)) return;
        el.BeginAnimation(UIElement.OpacityProperty, null); // the animation holds a frozen 0; clear it so opacity sticks
        _cards.Children.Remove(el);
        // The window is hidden, not closed, so EnsureWindow reuses it for the next toast.
        if (_cards.Children.Count == 0) _win.Hide();
        else { Restack(); Place(); }
    }

    #region Window: one transparent, topmost, non-activating window in the chosen corner.

    private static void Place()
    {
        var win = _win!;
        // Measures with unlimited space to get the column's natural size, including its 12 px
        // margin, before the window has done its own layout.
        _cards!.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _cards.DesiredSize;

        // The monitor work area is in device pixels; the window is positioned in DIPs.
        var hwnd = new WindowInteropHelper(win).EnsureHandle();
        var dpi = VisualTreeHelper.GetDpi(win);

        double left, top;
        if (TryPrimaryWorkArea(out var wa))
        {
            // The device-pixel work area is divided by the DPI scale to get DIPs. For example, a
            // right edge of 2880 px at 150% is 1920 DIPs, and a 364-DIP column then gives left =
            // 1920 − 364 − 12 = 1544.
            left = AtLeft ? wa.Left / dpi.DpiScaleX + 12 : wa.Right / dpi.DpiScaleX - size.Width - 12;
            top = AtTop ? wa.Top / dpi.DpiScaleY + 7 : wa.Bottom / dpi.DpiScaleY - size.Height - 7;
        }
        else
        {
            // The fallback is already in DIPs, so it needs no scaling.
            var area = SystemParameters.WorkArea;
            left = AtLeft ? area.Left + 12 : area.Right - size.Width - 12;
            top = AtTop ? area.Top + 7 : area.Bottom - size.Height - 7;
        }
        win.Left = left; win.Top = top;
        // Keep forcing topmost so the toast stays above other topmost windows.
        SetWindowPos(hwnd, HWND_TOPMOST, (int)Math.Round(left * dpi.DpiScaleX), (int)Math.Round(top * dpi.DpiScaleY), 0, 0,
            SWP_NOSIZE | SWP_NOACTIVATE);
        win.Show();
        // Do not steal keyboard focus from the active window.
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    /// <summary>The primary monitor's work area (excludes the taskbar) in device pixels.</summary>
    private static bool TryPrimaryWorkArea(out RECT work)
    {
        // Assigned first so the out value is set on every failure path.
        work = default;
        try
        {
            // The point (0,0) lies on the primary monitor. The flag makes the call return the
            // primary monitor even when no monitor contains that point.
            var monitor = MonitorFromPoint(new POINT { X = 0, Y = 0 }, MONITOR_DEFAULTTOPRIMARY);
            // cbSize must be set before GetMonitorInfo fills the structure.
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return false;
            work = info.rcWork;
            return true;
        }
        catch
        {
            // Any interop failure makes Place fall back to SystemParameters.WorkArea.
            return false;
        }
    }

    /// <summary>
    /// Creates the window and column once and does not show them. Place shows the window on every
    /// call.
    /// </summary>
    private static void EnsureWindow()
    {
        if (_win is not null) return;
        _cards = new StackPanel { Margin = new Thickness(12) };
        var win = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Title = "SydaZa notification",
            Content = _cards
        };
        // Tool window + no-activate + topmost: hidden from Alt+Tab and never steals focus.
        win.SourceInitialized += (_, _) =>
        {
            // Runs when the native window is created, so the extended styles are in place before
            // it is first shown.
            var h = new WindowInteropHelper(win).Handle;
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST);
        };
        _win = win;
    }

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOPMOST = 0x00000008;
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Sequential layout keeps the same field order as the user32 structures these calls fill.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    #endregion
}
