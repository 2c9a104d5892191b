/*
 * Carries one USB device's identity, status and flags across COM as a struct whose strings marshal
 * as BSTR.
 */
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [Guid("d242c42b-3154-4f7d-bd5e-2af3e9c117df")]
    public struct UsbDeviceData
    {
        /// <summary>
        /// Structs default to sequential layout, so reordering fields changes what COM clients
        /// read.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)] public string DeviceId;
        [MarshalAs(UnmanagedType.BStr)] public string DisplayName;
        public UsbDeviceConnectionStatus ConnectionStatus;
        /// <summary>
        /// UnmanagedType.Bool marshals each flag as a 4-byte Win32 BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool Attach;
        [MarshalAs(UnmanagedType.Bool)] public bool GenericDevice;
        [MarshalAs(UnmanagedType.Bool)] public bool OptiVCEnabled;
        [MarshalAs(UnmanagedType.BStr)] public string ParentDisplayName;

        [MarshalAs(UnmanagedType.Bool)] public bool DenyRule;
        [MarshalAs(UnmanagedType.Bool)] public bool GUsbMode;

        [MarshalAs(UnmanagedType.BStr)] public string VID;
        [MarshalAs(UnmanagedType.BStr)] public string PID;
        [MarshalAs(UnmanagedType.BStr)] public string Release;
    }
}
