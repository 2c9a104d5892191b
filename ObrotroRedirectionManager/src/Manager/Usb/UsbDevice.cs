using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Usb
{
    /// <summary>
    /// COM wrapper over the USB device data struct. The interface list and the interface number
    /// are kept on the managed side only.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("F5417A96-5501-4685-AD54-F3B4C010EA99")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class UsbDevice : IUsbDevice
    {
        private UsbDeviceData _data;

        /// <summary>
        /// Interfaces of this device, parsed from its USBInterfaceList.
        /// </summary>
        public UsbDevice[] DeviceInterfaceListData;

        public string InterfaceNumber { get; set; }

        public string DisplayName
        {
            get { return _data.DisplayName; }
            set { _data.DisplayName = value; }
        }

        public string DeviceId
        {
            get { return _data.DeviceId; }
            set { _data.DeviceId = value; }
        }

        public UsbDeviceConnectionStatus ConnectionStatus
        {
            get { return _data.ConnectionStatus; }
            set { _data.ConnectionStatus = value; }
        }

        public bool Attach
        {
            get { return _data.Attach; }
        }

        public bool GenericDevice
        {
            get { return _data.GenericDevice; }
            set { _data.GenericDevice = value; }
        }

        public bool OptiVCEnabled
        {
            get { return _data.OptiVCEnabled; }
            set { _data.OptiVCEnabled = value; }
        }

        public bool GUsbMode
        {
            get { return _data.GUsbMode; }
            set { _data.GUsbMode = value; }
        }

        public bool DenyRule
        {
            get { return _data.DenyRule; }
            set { _data.DenyRule = value; }
        }

        public string VID
        {
            get { return _data.VID; }
            set { _data.VID = value; }
        }

        public string PID
        {
            get { return _data.PID; }
            set { _data.PID = value; }
        }

        public string Release
        {
            get { return _data.Release; }
            set { _data.Release = value; }
        }

        public string ParentDisplayName
        {
            get { return _data.ParentDisplayName; }
            set { _data.ParentDisplayName = value; }
        }

        public UsbDevice()
        {
            CdfLogger.TraceEntryExitLog("UsbDevice::UsbDevice : Entry and Exit");
        }

        /// <summary>
        /// Maps the Connection text of a device list to a status, ignoring case. Text that names
        /// no member is taken as another session's device.
        /// </summary>
        public static UsbDeviceConnectionStatus FromString(string value)
        {
            return UsbSettings.Parse(value, UsbDeviceConnectionStatus.Other);
        }

        /// <summary>
        /// Returns a copy of the struct; edits count only after Set.
        /// </summary>
        public UsbDeviceData Get()
        {
            return _data;
        }
        public void Set(UsbDeviceData data)
        {
            _data = data;
        }
    }
}
