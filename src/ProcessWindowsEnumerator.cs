/*
 * Collects the handles of the top-level windows that belong to one process id. EnumWindows visits
 * every top-level window, and the handles whose owning process matches the stored id are kept.
 */
using System;
using System.Collections.Generic;

namespace DalteTec.Configurator
{
    class ProcessWindowsEnumerator
    {
        readonly int mProcessId;

        public ProcessWindowsEnumerator(int processId)
        {
            mProcessId = processId;
        }

        /// <summary>
        /// The top-level windows whose owning process is this one.
        /// </summary>
        public List<IntPtr> GetProcessWindows()
        {
            List<IntPtr> windows = new List<IntPtr>();
            // The callback runs synchronously inside EnumWindows, so the list is complete when the
            // call returns. The Boolean result of EnumWindows is ignored.
            NativeMethods.EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
            {
                int windowProcessId;
                NativeMethods.GetWindowThreadProcessId(hWnd, out windowProcessId);
                if (windowProcessId == mProcessId)
                    windows.Add(hWnd);
                // Returning true lets enumeration continue, so no window is skipped.
                return true;
            }, IntPtr.Zero);
            return windows;
        }
    }
}
