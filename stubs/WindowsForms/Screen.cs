// Stand-in for System.Windows.Forms.Screen on non-Windows builds: it stands in for the display.
// It reports no screens, so callers fall back to their own default work area.
using System.Drawing;

namespace System.Windows.Forms;

/// <summary>
/// The display as BehaviorEngine reads it; off Windows there is no desktop to ask, so the list is empty.
/// </summary>
public sealed class Screen
{
    private Screen(Rectangle workingArea)
    {
        WorkingArea = workingArea;
    }

    public static Screen[] AllScreens { get; } = [];

    public static Screen? PrimaryScreen => null;

    public Rectangle WorkingArea { get; }
}
