/*
 * Turns calls from the client side into XML request strings sent with TransmitData, and dispatches
 * each incoming XML message in ProcessData by the name of its first node. Callers that need an
 * answer are paired with replies through monitors: ListDevices waits on DeviceListLock for
 * USBDeviceList, and RetrieveSettings waits on SettingsData for USBRetrieveSettings.
 * PipeStateChange pulses both monitors when the pipe goes down. The isActive flag is set by
 * USBDriverStatus messages and cleared by a pipe loss or Stop, and it gates the device and
 * settings methods. Insertion messages fill InsertDeviceListData, which a registered notification
 * object or SendInsertList turns back into attach or release actions.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Properties;

#endregion

namespace Obrotro.RedirectionManager.Manager.Usb
{
    /// <summary>
    /// COM-visible manager for redirecting USB devices. It exchanges XML messages with the native
    /// side through the base class. Requests that need a reply block on a monitor until ProcessData
    /// or a pipe state change pulses it, or 5000 ms have passed.
    /// </summary>
    [
        ComVisible(true), ClassInterface(ClassInterfaceType.None),
        Guid("a8bef34f-f1b4-41a0-9a04-f4bf9f2fd1de")
    ]
    public sealed class UsbManager : RedirectionManagerBase, IUsbManager
    {
        #region Private Variables

        /// <summary>
        /// This is also the monitor that RetrieveSettings waits on and that the USBRetrieveSettings
        /// reply pulses. RetrieveSettings returns a copy of it, so later replies do not change
        /// what callers hold.
        /// </summary>
        private readonly UsbSettings SettingsData = new UsbSettings();
        /// <summary>
        /// Holds the last device list parsed from a USBDeviceList message, which ListDevices reads
        /// under DeviceListLock. A reply with no Item element leaves the previous array in place,
        /// so the field stays null until the first reply that has an Item.
        /// </summary>
        private UsbDevice[] DeviceListData;
        /// <summary>
        /// Monitor object for the device-list round trip. ListDevices waits on it, and both the
        /// USBDeviceList branch of ProcessData and PipeStateChange pulse it.
        /// </summary>
        private readonly object DeviceListLock = new object();
        /// <summary>
        /// Holds the devices from the latest USBInsertionAction message or from SetInsertList.
        /// After sending, SendInsertList sets each entry to null and then the field itself.
        /// </summary>
        private UsbDevice[] InsertDeviceListData;
        /// <summary>
        /// Set by RegisterUSBInsertNotification. When it is not null, insertion messages are shown
        /// through it instead of being answered at once. Dispose(bool) disposes it.
        /// </summary>
        private IUsbInsertNotification uin;

        #endregion

        #region Constructors

        /// <summary>
        /// LinkDemand makes only the immediate caller prove unmanaged code permission, and the
        /// check happens when the call is linked.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public UsbManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "CTXGUSB", parent, true)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::UsbManager : Entry and Exit");
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Reads each sibling Item element through its own subtree reader, parses it with ParseItem
        /// and collects the devices in order. Parsing stops at the first Item that ParseItem
        /// rejects and keeps the devices before it. For example, with three Items where the second
        /// lacks DeviceID, the result holds one device. The method always returns true, and
        /// deviceListData is replaced only when at least one Item exists.
        /// </summary>
        private bool ParseItemList(ref XmlReader xReader, ref UsbDevice[] deviceListData)
        {
            if (xReader.ReadToFollowing("Item"))
            {
                var deviceList = new Queue<UsbDevice>();
                do
                {
                    var device = new UsbDevice();
                    // The subtree reader keeps ParseItem's forward searches inside this Item, so a
                    // tag missing here cannot be picked up from the next Item.
                    XmlReader xDevice = xReader.ReadSubtree();
                    if (!ParseItem(ref xDevice, ref device))
                    {
                        break;
                    }
                    deviceList.Enqueue(device);
                } while (xReader.ReadToNextSibling("Item"));
                // The reader passed in is itself a subtree reader, both from ProcessData and in
                // the recursive call, so closing it moves its parent past the whole list.
                xReader.Close();
                deviceListData = new UsbDevice[deviceList.Count];
                for (int i = 0; i < deviceListData.Length; i++)
                {
                    deviceListData[i] = deviceList.Dequeue();
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the tags in one fixed order with ReadToFollowing, which only searches forward. A
        /// tag that is missing, or that appears before the previous tag, makes the method return
        /// false. A true result needs every tag from DeviceName through Release. The device's
        /// fields are filled only when ParentDisplayName is found as well.
        /// </summary>
        private bool ParseItem(ref XmlReader xReader, ref UsbDevice device)
        {
            if (xReader.ReadToFollowing("DeviceName"))
            {
                string displayName = xReader.ReadString();
                if (xReader.ReadToFollowing("DeviceID"))
                {
                    string deviceId = xReader.ReadString();
                    if (xReader.ReadToFollowing("InterfaceNumber"))
                    {
                        string interfaceNumber = xReader.ReadString();
                        if (xReader.ReadToFollowing("Connection"))
                        {
                            string connectionStatus = xReader.ReadString();
                            if (xReader.ReadToFollowing("DeviceType"))
                            {
                                string deviceType = xReader.ReadString();
                                if (xReader.ReadToFollowing("OptiEnabled"))
                                {
                                    string optiEnabled = xReader.ReadString();
                                    if (xReader.ReadToFollowing("RedirectionMode"))
                                    {
                                        string redirectionMode = xReader.ReadString();
                                        if (xReader.ReadToFollowing("DenyRule"))
                                        {
                                            string denyRule = xReader.ReadString();
                                            if (xReader.ReadToFollowing("VID"))
                                            {
                                                string vid = xReader.ReadString();
                                                if (xReader.ReadToFollowing("PID"))
                                                {
                                                    string pid = xReader.ReadString();
                                                    if (xReader.ReadToFollowing("Release"))
                                                    {
                                                        string release = xReader.ReadString();
                                                        if (xReader.ReadToFollowing("ParentDisplayName"))
                                                        {
                                                            string parentDisplayName = xReader.ReadString();
                                                            // The caller's instance is replaced rather than
                                                            // filled, which is why the parameter is passed by
                                                            // ref: otherwise the new object would never reach
                                                            // the caller's list.
                                                            device = new UsbDevice();
                                                            device.DisplayName = displayName;
                                                            device.DeviceId = deviceId;
                                                            device.InterfaceNumber = interfaceNumber;
                                                            device.ConnectionStatus = UsbDevice.FromString(
                                                                connectionStatus);
                                                            // The flags compare exactly and case-sensitively.
                                                            // DeviceType "generic" sets GenericDevice, but
                                                            // "Generic" leaves it false, and the three
                                                            // true/false tags need lowercase "true".
                                                            device.GenericDevice = (deviceType == "generic");
                                                            device.OptiVCEnabled = (optiEnabled == "true");
                                                            device.GUsbMode = (redirectionMode == "true");
                                                            device.DenyRule = (denyRule == "true");
                                                            device.VID = vid;
                                                            device.PID = pid;
                                                            // An empty ParentDisplayName element is stored as
                                                            // null rather than as an empty string.
                                                            if (String.Compare(parentDisplayName, "") == 0)
                                                            {
                                                                device.ParentDisplayName = null;
                                                            }
                                                            else
                                                            {
                                                                device.ParentDisplayName = parentDisplayName;
                                                            }
                                                            device.Release = release;
                                                        }
                                                        // The interface list is searched for after the
                                                        // fields, still inside this Item's subtree. Its
                                                        // entries are parsed recursively in the same Item
                                                        // format, so interfaces are UsbDevice objects too.
                                                        if (xReader.ReadToFollowing("USBInterfaceList"))
                                                        {
                                                            XmlReader xIfList = xReader.ReadSubtree();
                                                            // DeviceInterfaceListData is passed by ref, so it
                                                            // has to remain a field rather than a property. If
                                                            // the list holds no Item, it keeps whatever value it
                                                            // already had.
                                                            ParseItemList(ref xIfList, ref device.DeviceInterfaceListData);
                                                        }
                                                        else
                                                        {
                                                            // A device with no interface list gets an empty
                                                            // array, not null.
                                                            device.DeviceInterfaceListData = new UsbDevice[0];
                                                        }
                                                        xReader.Close();
                                                        return true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Only the first node's name selects the branch, so the message element must come first.
        /// An XML declaration would be read first, under the name xml, and fall to the default
        /// branch. Each branch then reads the rest of the message forward from there.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ProcessData : Entry");
            var ms = new MemoryStream(data);
            XmlReader xReader = XmlReader.Create(ms);
            if (xReader.Read())
            {
                CdfLogger.TraceMessage("UsbManager::ProcessData : processing tag {0}", xReader.Name);
                switch (xReader.Name)
                {
                    case "USBDriverStatus":
                        {
                            if (xReader.Read())
                            {
                                // The driver counts as active only for the exact text Ready.
                                // <USBDriverStatus>Ready</USBDriverStatus> sets isActive to true,
                                // and any other text sets it to false. The change event is raised
                                // either way, even when the value did not change.
                                isActive = xReader.Value == "Ready";
                                OnStatusActiveChanged();
                            }
                        }
                        break;
                    case "USBDeviceList":
                        {
                            // The lock is held while the list is parsed, so a ListDevices call
                            // waiting on it resumes only after DeviceListData has been replaced.
                            // Pulse wakes one waiter, and a list that arrives with no waiter
                            // simply updates the field.
                            Monitor.Enter(DeviceListLock);
                            XmlReader xDevList = xReader.ReadSubtree();
                            ParseItemList(ref xDevList, ref DeviceListData);
                            Monitor.Pulse(DeviceListLock);
                            Monitor.Exit(DeviceListLock);
                        }
                        break;
                    case "USBInsertionAction":
                        {
                            // Insertion messages are dropped while the manager is inactive, and
                            // the insert list stays as it was.
                            if (isActive)
                            {
                                bool sessionStart = false;
                                if (xReader.MoveToAttribute("SessionStart"))
                                {
                                    sessionStart = (xReader.Value == "true");
                                }
                                var deviceList = new Queue<UsbDevice>();
                                // Each Item contributes only DeviceName and DeviceID. An Item
                                // missing either one is skipped, and the other device fields keep
                                // their defaults.
                                if (xReader.ReadToFollowing("Item"))
                                {
                                    do
                                    {
                                        using (XmlReader xDevice = xReader.ReadSubtree())
                                        {
                                            if (xDevice.ReadToFollowing("DeviceName"))
                                            {
                                                string displayName = xDevice.ReadString();
                                                if (xDevice.ReadToFollowing("DeviceID"))
                                                {
                                                    string deviceId = xDevice.ReadString();
                                                    var device = new UsbDevice();
                                                    device.DisplayName = displayName;
                                                    device.DeviceId = deviceId;
                                                    deviceList.Enqueue(device);
                                                }
                                            }
                                            xReader.ReadEndElement();
                                        }
                                    } while (xReader.ReadToFollowing("Item"));
                                }
                                // Unlike the device list, the insert list is replaced even when no
                                // Item was found, and it then becomes an empty array.
                                InsertDeviceListData = new UsbDevice[deviceList.Count];
                                for (int i = 0; i < InsertDeviceListData.Length; i++)
                                {
                                    InsertDeviceListData[i] = deviceList.Dequeue();
                                }
                                // Only a non-empty list is acted on. If a notification object is
                                // registered, the choice is left to it; it received this manager
                                // in Initialize and can use the public insert-list methods.
                                // Otherwise SendInsertList replies at once, using each device's
                                // Attach flag as constructed here.
                                if (InsertDeviceListData.Length > 0)
                                {
                                    Callbacks.WaitForUIShowup(SessionId);
                                    if (usbInsertNotification != null)
                                    {
                                        usbInsertNotification.ShowInsertNotification();
                                    }
                                    else
                                    {
                                        SendInsertList();
                                    }
                                }
                            }
                        }
                        break;
                    case "USBRetrieveSettings":
                        {
                            // Because this branch takes SettingsData's lock, a RetrieveSettings
                            // call waiting on it reads the fields only after both sections have
                            // been updated.
                            Monitor.Enter(SettingsData);
                            if (xReader.ReadToFollowing("NewDevices"))
                            {
                                // ReadOnly is compared case-insensitively, so "TRUE" and "True"
                                // both count. When the attribute is absent, the earlier read-only
                                // value is kept.
                                string ro = xReader.GetAttribute("ReadOnly");
                                if (ro != null)
                                {
                                    SettingsData.NewDevicesReadOnly = (ro.ToLower() == "true");
                                }
                                SettingsData.NewDevices = UsbSettings.FromString(xReader.ReadString());
                            }
                            // ReadToFollowing only searches forward, so ExistingDevices must come
                            // after NewDevices. If it came first, the search for NewDevices would
                            // pass over it and this search would not find it. A missing section
                            // keeps its previous values.
                            if (xReader.ReadToFollowing("ExistingDevices"))
                            {
                                string ro = xReader.GetAttribute("ReadOnly");
                                if (ro != null)
                                {
                                    SettingsData.ExistingDevicesReadOnly = (ro.ToLower() == "true");
                                }
                                SettingsData.ExistingDevices = UsbSettings.FromString(xReader.ReadString());
                            }
                            Monitor.Pulse(SettingsData);
                            Monitor.Exit(SettingsData);
                        }
                        break;
                    case "USBDeviceAttach":
                        {
                            // This message is read as DeviceName, then ErrorCode, then DeviceID,
                            // with each search continuing forward from the last. Without both
                            // DeviceName and ErrorCode, no dialog is shown.
                            if (xReader.ReadToFollowing("DeviceName"))
                            {
                                string deviceName = xReader.ReadString();
                                if (xReader.ReadToFollowing("ErrorCode"))
                                {
                                    string errorCode = xReader.ReadString();
                                    DialogResult response = ShowDialog(Parent, string.Format(Resources.UsbAttachFailure, deviceName),
                                        string.Format(CultureInfo.CurrentUICulture, string.Format(Resources.UsbInUseWarningCaption, deviceName)),
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                                    // Answering Yes resends the attach for the same device with
                                    // Force set to 1, and No sends nothing. The resend needs a
                                    // DeviceID that follows ErrorCode.
                                    if (response == DialogResult.Yes)
                                    {
                                        if (xReader.ReadToFollowing("DeviceID"))
                                        {
                                            string deviceId = xReader.ReadString();
                                            // Escaping keeps characters such as < or & in the ID
                                            // from breaking the XML. For example, an ID of a&b is
                                            // sent as a&amp;b.
                                            TransmitData(Encoding.UTF8.GetBytes("<USBDeviceAttach><DeviceID>" + SecurityElement.Escape(deviceId)
                                                                                + "</DeviceID><Force>1</Force></USBDeviceAttach>"));
                                        }
                                        else
                                        {
                                            CdfLogger.TraceError("XMLError: Unable to read the DeviceID tag.");
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case "USBDeviceRelease":
                        {
                            if (xReader.ReadToFollowing("DeviceName"))
                            {
                                string deviceName = xReader.ReadString();
                                if (xReader.ReadToFollowing("ErrorCode"))
                                {
                                    string errorCode = xReader.ReadString();
                                    // A release failure only shows an error popup with the device
                                    // name and error code. Nothing is sent back.
                                    ShowPopup(Parent,
                                        string.Format(CultureInfo.CurrentUICulture, Resources.UsbReleaseFailure, deviceName, errorCode),
                                        string.Format(CultureInfo.CurrentUICulture, Resources.UsbErrorCaption),
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                        }
                        break;
                    default:
                        // The whole message is logged as UTF-8 text, so an unrecognised tag can be
                        // seen together with its content.
                        CdfLogger.TraceError("UsbManager::ProcessData : unknown tag {0}", Encoding.UTF8.GetString(data));
                        break;
                }
            }
            ms.Close();
            CdfLogger.TraceEntryExitLog("UsbManager::ProcessData : Exit");
        }

        #endregion

        #region IUSBManager Members

        /// <summary>
        /// The cast throws InvalidCastException for any IUsbSettings that is not a UsbSettings.
        /// Only sections that are not read-only are sent. For example, with NewDevicesReadOnly true
        /// and ExistingDevicesReadOnly false, the message is
        /// &lt;USBStoreSettings&gt;&lt;ExistingDevices&gt;...&lt;/ExistingDevices&gt;&lt;/USBStoreSettings&gt;.
        /// When both sections are read-only, nothing is sent but true is still returned, because
        /// the result only reflects isActive and no reply is awaited.
        /// </summary>
        public bool StoreSettings(IUsbSettings settings)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::StoreSettings : Entry");
            var sData = (UsbSettings) settings;
            if (isActive)
            {
                if (!sData.ExistingDevicesReadOnly || !sData.NewDevicesReadOnly)
                {
                    var storeSettings = new StringBuilder("<USBStoreSettings>");
                    if (!sData.NewDevicesReadOnly)
                    {
                        storeSettings.Append("<NewDevices>");
                        storeSettings.Append(UsbSettings.ToString(sData.NewDevices));
                        storeSettings.Append("</NewDevices>");
                    }
                    if (!sData.ExistingDevicesReadOnly)
                    {
                        storeSettings.Append("<ExistingDevices>");
                        storeSettings.Append(UsbSettings.ToString(sData.ExistingDevices));
                        storeSettings.Append("</ExistingDevices>");
                    }
                    storeSettings.Append("</USBStoreSettings>");
                    TransmitData(Encoding.UTF8.GetBytes(storeSettings.ToString()));
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::StoreSettings : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::StoreSettings : Exit");
            return isActive;
        }

        /// <summary>
        /// Sends a request and blocks until the reply or a pipe state change pulses SettingsData,
        /// for at most 5000 ms. Taking the lock before TransmitData ensures a fast reply cannot
        /// pulse before Wait begins. If no reply came or the manager went inactive meanwhile,
        /// default settings are returned.
        /// </summary>
        public IUsbSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::RetrieveSettings : Entry");
            IUsbSettings retSettings = new UsbSettings();
            if (isActive)
            {
                Monitor.Enter(SettingsData);
                TransmitData(Encoding.UTF8.GetBytes("<USBRetrieveSettings></USBRetrieveSettings>"));
                // Wait returns true for either pulse, the reply's or PipeStateChange's, so
                // isActive is checked again to tell them apart. Wait also reacquires the lock
                // before returning, even after a timeout, which is why both branches call Exit.
                if (Monitor.Wait(SettingsData, 5000) && isActive)
                {
                    // A copy is returned, taken under the lock.
                    retSettings.Set(SettingsData.Get());
                    Monitor.Exit(SettingsData);
                }
                else
                {
                    Monitor.Exit(SettingsData);
                    CdfLogger.TraceMessage("UsbManager::RetrieveSettings : USB manager gave no reply or became inactive");
                }
            }
            CdfLogger.TraceEntryExitLog("UsbManager::RetrieveSettings : Exit");
            return retSettings;
        }

        /// <summary>
        /// Same request-and-wait pattern as RetrieveSettings. The lock is entered before sending so
        /// the reply's pulse is not missed. Returns null when inactive or when no reply came within
        /// 5000 ms. An empty or null list is returned without sorting.
        /// </summary>
        public IUsbDevice[] ListDevices()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ListDevices : Entry");
            UsbDevice[] deviceData = null;
            if (isActive)
            {
                Monitor.Enter(DeviceListLock);
                TransmitData(Encoding.UTF8.GetBytes("<USBDeviceList></USBDeviceList>"));
                // As in RetrieveSettings, a pulse from PipeStateChange also makes Wait return
                // true. The lock is held again on return either way, so each branch releases it
                // exactly once.
                if (Monitor.Wait(DeviceListLock, 5000) && isActive)
                {
                    // This is the shared array, not a copy. The sort below runs after the lock is
                    // released, so it reorders DeviceListData itself.
                    deviceData = DeviceListData;
                    Monitor.Exit(DeviceListLock);
                    if (deviceData == null || deviceData.Length == 0)
                    {
                        CdfLogger.TraceMessage("UsbManager::ListDevices : {0} devices");
                        return deviceData;
                    }
                    if (deviceData.Length >= 2)
                    {
                        // Devices are ordered by DisplayName, then by DeviceId, both with
                        // culture-sensitive String.Compare. For example, ("Mouse", "B") and
                        // ("Mouse", "A") sort as A before B, and both come after a "Keyboard"
                        // entry.
                        Array.Sort(deviceData, delegate(UsbDevice udd1, UsbDevice udd2)
                        {
                            int res = String.Compare(udd1.DisplayName, udd2.DisplayName);
                            if (0 == res)
                            {
                                res = String.Compare(udd1.DeviceId, udd2.DeviceId);
                            }
                            return res;
                        });
                    }
                }
                else
                {
                    Monitor.Exit(DeviceListLock);
                    CdfLogger.TraceMessage("UsbManager::ListDevices : USB manager gave no reply or became inactive");
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::ListDevices : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::ListDevices : Exit ({0} devices)",
                deviceData == null ? 0 : deviceData.Length);
            return deviceData;
        }

        /// <summary>
        /// Returns the field itself. It is null before any insertion message and after
        /// SendInsertList, and if the caller keeps the array, SendInsertList later sets its entries
        /// to null.
        /// </summary>
        public IUsbDevice[] GetInsertList()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::GetInsertList : Entry");
            UsbDevice[] retInsertList = null;
            if (isActive)
            {
                retInsertList = InsertDeviceListData;
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::GetInsertList : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::GetInsertList : Exit ({0} devices)",
                retInsertList == null ? 0 : retInsertList.Length);
            return retInsertList;
        }

        /// <summary>
        /// devices.Length is read before the active check, so devices must not be null. The foreach
        /// casts each element to UsbDevice and throws InvalidCastException for any other IUsbDevice
        /// type. A new array is built, so later changes to the caller's array do not reach it,
        /// though the device objects themselves are shared.
        /// </summary>
        public void SetInsertList(IUsbDevice[] devices)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SetInsertList : Entry ({0} devices)", devices.Length);
            if (isActive)
            {
                int idx = 0;
                InsertDeviceListData = new UsbDevice[devices.Length];
                foreach (UsbDevice device in devices)
                {
                    InsertDeviceListData[idx++] = device;
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::SetInsertList : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::SetInsertList : Exit");
        }

        /// <summary>
        /// The device ID is escaped for the XML, as in the release and mode requests below.
        /// </summary>
        public void AttachDevice(IUsbDevice device)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::AttachDevice : Entry (D{0})", ((UsbDevice) device).DeviceId);
            if (isActive)
            {
                // Nothing waits for an answer. A USBDeviceAttach message that comes back with an
                // ErrorCode is handled in ProcessData, which may resend the request with Force.
                TransmitData(Encoding.UTF8.GetBytes("<USBDeviceAttach><DeviceID>"
                                                    + SecurityElement.Escape(((UsbDevice) device).DeviceId) + "</DeviceID></USBDeviceAttach>"));
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::AttachDevice : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::AttachDevice : Exit");
        }

        public void ReleaseDevice(IUsbDevice device)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ReleaseDevice : Entry (D{0})", ((UsbDevice) device).DeviceId);
            if (isActive)
            {
                // Sent without waiting. A USBDeviceRelease message with an ErrorCode only produces
                // a popup in ProcessData.
                TransmitData(Encoding.UTF8.GetBytes("<USBDeviceRelease><DeviceID>"
                                                    + SecurityElement.Escape(((UsbDevice) device).DeviceId) + "</DeviceID></USBDeviceRelease>"));
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::ReleaseDevice : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::ReleaseDevice : Exit");
        }

        /// <summary>
        /// Relies on a full ListDevices round trip, so it can block for up to 5000 ms, and it
        /// answers false when no reply comes. It returns true as soon as one device reports
        /// ThisSession as its connection status.
        /// </summary>
        public bool AreDevicesAttached()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::AreDevicesAttached : Entry");
            bool retVal = false;
            if (isActive)
            {
                var devices = (UsbDevice[]) ListDevices();
                if (devices != null && devices.Length > 0)
                {
                    foreach (UsbDevice ud in devices)
                    {
                        if (ud.ConnectionStatus == UsbDeviceConnectionStatus.ThisSession)
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
                else
                {
                    CdfLogger.TraceMessage("UsbManager::AreDevicesAttached : No devices are attached");
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::AreDevicesAttached : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::AreDevicesAttached : Exit ({0})", retVal);
            return retVal;
        }

        public void SetRedirectionMode(IUsbDevice device, bool gUsb)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SetRedirectionMode : Entry (D{0} as {1})", ((UsbDevice) device).DeviceId,
                gUsb ? "Generic" : "Optimized");
            if (isActive)
            {
                // gUsb true sends <Generic>true</Generic>, which the trace labels Generic. False
                // sends false, which the trace labels Optimized.
                TransmitData(Encoding.UTF8.GetBytes("<USBSetRedirectionMode><DeviceID>"
                                                    + SecurityElement.Escape(((UsbDevice) device).DeviceId) + "</DeviceID><Generic>" + (gUsb ? "true" : "false") + "</Generic></USBSetRedirectionMode>"));
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::SetRedirectionMode : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::SetRedirectionMode : Exit");
        }

        /// <summary>
        ///   Inform server about the actions resulting from new device insertion
        /// </summary>
        public void SendInsertList()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SendInsertList : Entry");
            var insertList = new StringBuilder("<USBInsertionAction>");
            // There is no active check here, and an absent or empty list still sends an empty
            // <USBInsertionAction></USBInsertionAction>.
            if (InsertDeviceListData != null && InsertDeviceListData.Length > 0)
            {
                for (int i = 0; i < InsertDeviceListData.Length; i++)
                {
                    UsbDevice device = InsertDeviceListData[i];
                    // Each device's Attach flag picks the element. For example, an attach device a
                    // followed by a release device b gives
                    // <USBInsertionAction><USBDeviceAttach><DeviceID>a</DeviceID></USBDeviceAttach><USBDeviceRelease><DeviceID>b</DeviceID></USBDeviceRelease></USBInsertionAction>.
                    insertList.Append(device.Attach ? "<USBDeviceAttach>" : "<USBDeviceRelease>");
                    insertList.Append("<DeviceID>");
                    insertList.Append(SecurityElement.Escape(device.DeviceId));
                    insertList.Append("</DeviceID>");
                    insertList.Append(device.Attach ? "</USBDeviceAttach>" : "</USBDeviceRelease>");
                    // Entries are cleared one by one, so an array handed out earlier by
                    // GetInsertList is emptied as well. The field is then cleared, so a second
                    // call sends an empty action.
                    InsertDeviceListData[i] = null;
                }
                InsertDeviceListData = null;
            }
            insertList.Append("</USBInsertionAction>");
            byte[] insertData = Encoding.UTF8.GetBytes(insertList.ToString());
            TransmitData(insertData);
            CdfLogger.TraceEntryExitLog("UsbManager::SendInsertList : Exit");
        }

        #endregion

        #region RedirectionManagerBase Overrides

        /// <summary>
        /// Acts only on a change from active to inactive; becoming active is left to the
        /// USBDriverStatus message. isActive is cleared before pulsing, so a woken ListDevices or
        /// RetrieveSettings call sees it as false and returns its empty result instead of waiting
        /// out the 5000 ms.
        /// </summary>
        protected override void PipeStateChange(bool newActiveState)
        {
            if (isActive && !newActiveState)
            {
                isActive = false;
                OnStatusActiveChanged();
                Monitor.Enter(DeviceListLock);
                Monitor.Pulse(DeviceListLock);
                Monitor.Exit(DeviceListLock);
                Monitor.Enter(SettingsData);
                Monitor.Pulse(SettingsData);
                Monitor.Exit(SettingsData);
            }
        }

        /// <summary>
        /// Marks the manager inactive and raises the status-change and stopped events before
        /// base.Stop, so the request methods refuse work from then on.
        /// </summary>
        public override void Stop()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Stop : Entry");
            isActive = false;
            OnStatusActiveChanged();
            OnStopped();
            base.Stop();
            CdfLogger.TraceEntryExitLog("UsbManager::Stop : Exit");
        }

        #endregion

        #region UsbInsertNotification

        /// <summary>
        /// A null iuin is stored too, which clears the registration so that later insertion
        /// messages are answered at once by SendInsertList. A non-null one is given the session ID,
        /// this manager and the native receiver pointer.
        /// </summary>
        public void RegisterUSBInsertNotification(IUsbInsertNotification iuin, IntPtr ptrAppReceiverInstance)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::RegisterUSBInsertNotification : Entry");
            uin = iuin;
            if (uin != null)
            {
                uin.Initialize(SessionId, this, ptrAppReceiverInstance);
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::RegisterUSBInsertNotification : Invalid IUsbInsertNotification");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::RegisterUSBInsertNotification : Exit");
        }

        public IUsbInsertNotification usbInsertNotification
        {
            get
            {
                return uin;
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Disposes and drops the notification object, so insertion messages that arrive afterwards
        /// are answered through SendInsertList.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose(bool) : Entry ({0})", disposing);
            if (uin != null)
            {
                uin.Dispose();
                uin = null;
            }
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose(bool) : Exit");
        }

        /// <summary>
        /// Releases the notification object first, then suppresses finalization and calls
        /// base.Dispose.
        /// </summary>
        public override void Dispose()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose : Entry");
            Dispose(true);
            GC.SuppressFinalize(this);
            base.Dispose();
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose : Exit");
        }

        #endregion
    }
}
