using System;
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Usb
{
    /// <summary>
    /// COM wrapper over the USB settings struct: what to do with new and existing devices, and
    /// whether each choice is locked.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("2B516B2F-3B68-4B9D-92B9-BC8DE4664D07")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class UsbSettings : IUsbSettings
    {
        private UsbSettingsData _data;

        public UsbInsertionAction NewDevices
        {
            get { return _data.NewDevices; }
            set { _data.NewDevices = value; }
        }

        public UsbInsertionAction ExistingDevices
        {
            get { return _data.ExistingDevices; }
            set { _data.ExistingDevices = value; }
        }

        public bool NewDevicesReadOnly
        {
            get { return _data.NewDevicesReadOnly; }
            set { _data.NewDevicesReadOnly = value; }
        }

        public bool ExistingDevicesReadOnly
        {
            get { return _data.ExistingDevicesReadOnly; }
            set { _data.ExistingDevicesReadOnly = value; }
        }

        public UsbSettings()
        {
            CdfLogger.TraceEntryExitLog("UsbSettings::UsbSettings : Entry and Exit");
        }

        /// <summary>
        /// Maps the settings text of the host to an action, ignoring case. Text that names no
        /// action means Ask.
        /// </summary>
        public static UsbInsertionAction FromString(string value)
        {
            return Parse(value, UsbInsertionAction.Ask);
        }

        /// <summary>
        /// The member that the text names, ignoring case and surrounding blanks, or the fallback.
        /// </summary>
        internal static T Parse<T>(string value, T fallback) where T : struct
        {
            T member;
            if (value == null || !Enum.TryParse(value.Trim(), true, out member) || !Enum.IsDefined(typeof(T), member))
            {
                member = fallback;
            }
            return member;
        }

        /// <summary>
        /// The text of an action in the settings messages, the inverse of FromString.
        /// </summary>
        public static string ToString(UsbInsertionAction action)
        {
            return action.ToString();
        }

        /// <summary>
        /// Returns a copy of the struct; edits count only after Set.
        /// </summary>
        public UsbSettingsData Get()
        {
            return _data;
        }
        public void Set(UsbSettingsData data)
        {
            _data = data;
        }
    }
}
