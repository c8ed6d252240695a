// Stand-in for XNA Game Studio 3.1 (Microsoft.Xna.Framework), which no registry serves: input. There is
// no window here, so the mouse only remembers the window it is told to report against.
using System;

namespace Microsoft.Xna.Framework.Input
{
    public static class Mouse
    {
        public static IntPtr WindowHandle { get; set; }
    }
}
