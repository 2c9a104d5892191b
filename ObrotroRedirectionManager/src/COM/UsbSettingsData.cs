/*
 * Holds an insertion action and a read-only flag for existing devices and for new devices, as a
 * COM-visible struct.
 */
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [Guid("d9057076-f1e4-4330-b06b-ecf73831489f")]
    public struct UsbSettingsData
    {
        public UsbInsertionAction ExistingDevices;
        [MarshalAs(UnmanagedType.Bool)]
        public bool ExistingDevicesReadOnly;
        public UsbInsertionAction NewDevices;
        [MarshalAs(UnmanagedType.Bool)]
        public bool NewDevicesReadOnly;
    }
}
