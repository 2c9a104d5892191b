using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    /// <summary>
    /// Entry point of the library: creates, hands out and removes the managers of each session.
    /// </summary>
    [ComVisible(true)]
    [Guid("28D3EE89-D375-4D8D-A172-F03476CD3820")]
    public interface IController
    {
        void Initialize(IInteropCallback callbacks, IntPtr hWnd);
        void RemoveAll();
        void AddManager(int sessionUniqueId, ManagerCategory type);
        void RemoveManager(int sessionUniqueId, ManagerCategory type);
        IManager GetManager(int sessionUniqueId, ManagerCategory type);
    }

    /// <summary>
    /// The host callbacks that managers use to reach the session client.
    /// </summary>
    [ComVisible(true)]
    [Guid("86FAF86D-3DB7-42C1-AE13-CF10ABC054DF")]
    public interface IInteropCallback
    {
        void RegisterCallback(InteropCallbackFunction code, IntPtr ptrNativeFunction);
        void RegisterCallback(InteropCallbackFunction code, Delegate method);
    }

    /// <summary>
    /// What every redirection manager offers.
    /// </summary>
    [ComVisible(true)]
    [Guid("4A5793C9-3D82-430B-A606-476C7444F7AA")]
    public interface IManager
    {
        bool IsActive();
        void RegisterEventHandler(ManagerEventHandler code, IntPtr ptrNativeFunction);
        void RegisterEventHandler(ManagerEventHandler code, Delegate method);
        void Go();
        void Stop();
    }

    [ComVisible(true)]
    [Guid("2C6ABAB4-EF4B-4C95-961A-72A193D3B9EB")]
    public interface IDisplaySettings
    {
        DisplaySettingsData Get();
        void Set(DisplaySettingsData data);
    }

    [ComVisible(true)]
    [Guid("50B57576-204B-4DF1-BD14-4F460AF1D279")]
    public interface IDisplayManager
    {
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
        void RegisterCallback(SettingsCallbackFunction code, Delegate method);
        bool StoreSettings(IDisplaySettings settings);
        IDisplaySettings RetrieveSettings();
    }

    [ComVisible(true)]
    [Guid("C6E796FE-0E3B-40FE-9F5F-AA946571B8F0")]
    public interface IWCSettings
    {
        WCSettingsData Get();
        void Set(WCSettingsData data);
    }

    [ComVisible(true)]
    [Guid("9A77FCE2-FE55-4E0E-A65F-FAA13094BF4A")]
    public interface IWCManager
    {
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
        void RegisterCallback(SettingsCallbackFunction code, Delegate method);
        bool StoreSettings(IWCSettings settings);
        IWCSettings RetrieveSettings();
    }

    [ComVisible(true)]
    [Guid("2109B4DA-DEBD-43C5-9F06-68B4D9F1AA20")]
    public interface IArtificialMonitorLayoutSettings
    {
        ArtificialMonitorLayoutSettingsData Get();
        void Set(ArtificialMonitorLayoutSettingsData data);
    }

    [ComVisible(true)]
    [Guid("B5A3B504-1410-4E7D-97E4-EA891F69A4E0")]
    public interface IArtificialMonitorLayoutManager
    {
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
        void RegisterCallback(SettingsCallbackFunction code, Delegate method);
        bool StoreSettings(IArtificialMonitorLayoutSettings settings);
        IArtificialMonitorLayoutSettings RetrieveSettings();
    }

    /// <summary>
    /// A per-session access choice packed into one integer (see AccessSettings).
    /// </summary>
    [ComVisible(true)]
    [Guid("E476F4DB-F292-4ED6-928C-54B8E1EEE512")]
    public interface IAccessSettings
    {
        int GetAbsoluteValue();
        void SetAbsoluteValue(int value);
        bool Enabled { get; set; }
        bool Remember { get; set; }
        bool AllowPerisit { get; set; }
        void SetEnabled(bool value);
    }

    [ComVisible(true)]
    [Guid("8BD91F01-2401-4221-8AEC-F305BE0BF8C4")]
    public interface IAccessManager
    {
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
        void RegisterCallback(SettingsCallbackFunction code, Delegate method);
        bool StoreSettings(IAccessSettings settings);
        IAccessSettings RetrieveSettings();
    }

    [ComVisible(true)]
    [Guid("6BA2CF5F-9F4B-48D8-A028-62BE0A6B85A6")]
    public interface ILocalIMESettings
    {
        LocalIMESettingsData Get();
        void Set(LocalIMESettingsData data);
    }

    [ComVisible(true)]
    [Guid("D9568A88-64C3-4459-8486-AB6822A00B5D")]
    public interface ILocalIMEManager
    {
        bool StoreSettings(ILocalIMESettings settings);
        ILocalIMESettings RetrieveSettings();
    }

    [ComVisible(true)]
    [Guid("9F967B31-FB43-4C79-ACB4-E9F8F267EB2C")]
    public interface IInputSettings
    {
        RelativeMouseSettings Get();
        void Set(RelativeMouseSettings data);
    }

    [ComVisible(true)]
    [Guid("A4C560E6-19D3-48FC-A70D-DCB47D68E5BC")]
    public interface IInputManager
    {
        bool StoreSettings(IInputSettings settings);
        IInputSettings RetrieveSettings();
    }

    [ComVisible(true)]
    [Guid("EEF97DE7-2201-4663-B2C0-B28525218D83")]
    public interface IUsbDevice
    {
        UsbDeviceData Get();
        void Set(UsbDeviceData data);
    }

    [ComVisible(true)]
    [Guid("AAD22E8D-E47A-4F28-8801-71B4B97D7B62")]
    public interface IUsbSettings
    {
        UsbSettingsData Get();
        void Set(UsbSettingsData data);
    }

    [ComVisible(true)]
    [Guid("C46C31D8-C586-40BC-9CF1-EE7C3F960294")]
    public interface IUsbManager
    {
        bool StoreSettings(IUsbSettings settings);
        IUsbSettings RetrieveSettings();
        IUsbDevice[] ListDevices();
        IUsbDevice[] GetInsertList();
        void SetInsertList(IUsbDevice[] devices);
        void AttachDevice(IUsbDevice device);
        void ReleaseDevice(IUsbDevice device);
        bool AreDevicesAttached();
        void SetRedirectionMode(IUsbDevice device, bool gUsb);
        void SendInsertList();
        void RegisterUSBInsertNotification(IUsbInsertNotification iuin, IntPtr ptrAppReceiverInstance);
    }

    /// <summary>
    /// Implemented by the user interface that asks what to do with newly inserted devices; it
    /// calls back GetInsertList, SetInsertList and SendInsertList on the manager it is given.
    /// </summary>
    [ComVisible(true)]
    [Guid("9B300FD3-DD6A-48AF-B094-C218E33F17A4")]
    public interface IUsbInsertNotification
    {
        void Initialize(int sessionUniqueId, IUsbManager manager, IntPtr ptrAppReceiverInstance);
        void ShowInsertNotification();
        void Dispose();
    }
}
