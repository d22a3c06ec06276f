/*
 * Registers a window for device-interface notifications limited to one interface class, and
 * unregisters the handle again.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteRio
{
    internal static class DeviceNotifications
    {
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr window, ref Filter filter, uint flags);
        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);
        internal static IntPtr Register(IntPtr window)
        {
            var filter = new Filter { Size = Marshal.SizeOf(typeof(Filter)), Type = 5, Class = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED") };
            // Returns IntPtr.Zero on failure; SetLastError lets Marshal.GetLastWin32Error give the
            // cause.
            return RegisterDeviceNotification(window, ref filter, 0);
        }
        /// <summary>
        /// A zero handle is skipped, so calling this after a failed Register does nothing.
        /// </summary>
        internal static void Unregister(IntPtr handle) { if (handle != IntPtr.Zero) UnregisterDeviceNotification(handle); }
        /// <summary>
        /// Marshalled sequentially, so field order is the native layout; Name is the first
        /// character of a variable-length name.
        /// </summary>
        private struct Filter
        {
            public int Size, Type, Reserved;
            public Guid Class;
            public short Name;
        }
    }
}
