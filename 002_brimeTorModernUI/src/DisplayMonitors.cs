using System.Collections.Generic;
using System.Windows.Forms;

namespace brimeTor.Modern.UI;

public static class DisplayMonitors
{
    /// <summary>
    /// The monitors in the system's order, read afresh on each call.
    /// </summary>
    public static IReadOnlyList<Screen> All => Screen.AllScreens;
}
