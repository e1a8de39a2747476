using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TelvoVex
{
    /// <summary>
    /// Keeps the pet's windows in or out of the topmost band and stacks them, without moving,
    /// sizing or activating them.
    /// </summary>
    internal static class WindowLayers
    {
        // 0x13 is SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE.
        const uint Keep = 0x0013;
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// Bit 8 of the extended style (GWL_EXSTYLE, -20) is WS_EX_TOPMOST.
        /// </summary>
        internal static bool IsAbove(Form form) { return form.IsHandleCreated && (Native.GetWindowLong(form.Handle, -20) & 8) != 0; }

        internal static void SetBand(Form form, bool above, bool force)
        {
            if (!form.Visible || !form.IsHandleCreated || (!force && IsAbove(form) == above)) return;
            // -1 is HWND_TOPMOST and -2 HWND_NOTOPMOST.
            SetWindowPos(form.Handle, new IntPtr(above ? -1 : -2), 0, 0, 0, 0, Keep);
        }

        internal static void Place(Form form, IntPtr after)
        {
            if (form.IsHandleCreated) SetWindowPos(form.Handle, after, 0, 0, 0, 0, Keep);
        }
    }
}
