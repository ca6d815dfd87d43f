using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PriveRex.Linux;

// Rounded, themed two-option dialog: a body-coloured window with a plain
// #2a2a2a outline, buttons bottom-right (neutral No first, orange Yes second),
// the title large and the message below it — no built-in title bar, so the
// window can draw its own rounded border.
internal static class ConfirmDialog
{
    /// <summary>
    /// A fallback list in which the first installed family is used, so text renders on both Windows
    /// and common Linux desktops.
    /// </summary>
    private const string UiFont = "Segoe UI, Cantarell, Noto Sans, Ubuntu, DejaVu Sans";

    private static readonly IBrush Bg = Brush.Parse("#1c1c1c");
    private static readonly IBrush Line = Brush.Parse("#2a2a2a");
    private static readonly IBrush TextBrush = Brush.Parse("#f5f5f5");
    private static readonly IBrush BodyBrush = Brush.Parse("#d8d8d8");

    // Resolves true when the player picks the Yes option, false on No or Escape.
    public static Task<bool> AskAsync(Window owner, string title, string text,
        string yes, string no)
    {
        StackPanel actions;
        var win = new Window
        {
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowDecorations = WindowDecorations.None,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            Background = Brushes.Transparent,
            Title = title,
        };

        // No first so the default left-to-right reading is "No | Yes".
        actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12,
            Margin = new Thickness(0, 14, 0, 0),
        };
        // These closures capture win, so the buttons close this dialog instance with a fixed
        // result. Adding No before Yes keeps No on the left.
        actions.Children.Add(MakeButton(no, false, () => win.Close(false)));
        actions.Children.Add(MakeButton(yes, true, () => win.Close(true)));

        // The Content Border draws the rounded outline, so the layout
        // panel inside carries no fill of its own (it only pads the text).
        var layout = new StackPanel { Margin = new Thickness(38, 34), Spacing = 12 };
        layout.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = new FontFamily(UiFont),
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = TextBrush,
        });
        layout.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily(UiFont),
            FontSize = 14,
            LineHeight = 21,
            Foreground = BodyBrush,
            TextWrapping = TextWrapping.Wrap,
        });
        layout.Children.Add(actions);
        // The window background is transparent, so only this border's fill shows. The corners
        // outside the 40-pixel radius stay see-through instead of appearing as a square frame.
        win.Content = new Border
        {
            Background = Bg,
            BorderBrush = Line,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(40),
            Child = layout,
        };
        win.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                win.Close(false);
        };
        // Focus the window once it is shown so KeyDown receives Escape without the player first
        // clicking inside the dialog.
        win.Opened += (_, _) => win.Focus();
        // The task resolves with the value passed to Close. A close that passes no value, such as
        // one from the window manager, yields default(bool), so it also reads as false.
        return win.ShowDialog<bool>(owner);
    }

    private static Border MakeButton(string label, bool primary, Action onTap)
    {
        // The primary option gets the orange palette and the neutral option the near-black one.
        // Each hover colour is a slightly lighter shade of its resting colour.
        var normal = Brush.Parse(primary ? "#d98c3f" : "#111111");
        var hover = Brush.Parse(primary ? "#e29a55" : "#222222");
        var button = new Border
        {
            Height = 40,
            MinWidth = primary ? 150 : 110,
            Padding = new Thickness(20, 0),
            CornerRadius = new CornerRadius(10),
            Background = normal,
            BorderBrush = Line,
            BorderThickness = new Thickness(primary ? 0 : 1), // dark button carries the outline
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new TextBlock
            {
                Text = label,
                FontFamily = new FontFamily(UiFont),
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brush.Parse(primary ? "#1a1005" : "#f5f5f5"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Swap between the two brushes made for this button. PointerExited always restores the
        // resting colour.
        button.PointerEntered += (_, _) => button.Background = hover;
        button.PointerExited += (_, _) => button.Background = normal;
        // Tapped fires only after a press and release on this border, so dragging off the button
        // before releasing does nothing.
        button.Tapped += (_, _) => onTap();
        return button;
    }
}
