// TEMPORARY compile gap: RenderNews goes into MainWindow.cs, RenderModsList into MainWindow.axaml.cs (issue 4). Delete this file then.
namespace PriveRex.Linux;

public partial class MainWindow
{
    private void RenderNews() { }
    private void RenderModsList() { }
}
