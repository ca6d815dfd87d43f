// TEMPORARY compile gap: these members go into the existing MainWindow partial files (issue 3). Delete this file then.
using Avalonia.Controls;
using Avalonia.Media;

namespace PriveRex.Linux;

public partial class MainWindow
{
    private void SetPrimary(string label, bool primary = false, bool working = false, double? progress = null, bool diag = false) { }
    private void SetProgress(double fraction) { }
    private static void SetSecondary(Border button, StackPanel text, string label, bool active = true, bool confirm = false) { }
    private static void SetSpaced(TextBlock text, string value, string font, double size, FontWeight weight, IBrush brush, double letterSpacing, double lineHeight = double.NaN) { }
    private static void SetButtonText(StackPanel panel, string label, IBrush brush, double size) { }
    private static bool IsButtonActive(Border button) => button.Classes.Contains("active");
    private static IBrush Fade(IBrush brush, bool busy) => brush;
    private bool Idle => _state is UiState.NotInstalled or UiState.NeedFolder or UiState.Play or UiState.Update or UiState.Retry;
    private void UpdateChrome() { }
    private void SetPage(Page page) { _page = page; if (page == Page.News) RenderNews(); if (page == Page.Mods) RenderModsList(); }
    private void UpdateFolderText() { }
    private static void OpenUrl(string target) { }
    private void RenderBackdrop() { }
}
