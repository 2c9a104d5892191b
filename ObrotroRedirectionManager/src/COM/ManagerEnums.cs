using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    /// <summary>
    /// The kinds of manager the controller creates, in the order of its switch.
    /// </summary>
    [ComVisible(true)]
    [Guid("82E4679D-2B96-48BA-88B2-B1B7F312B5B9")]
    public enum ManagerCategory
    {
        USB,
        Display,
        WC,
        FileAccess,
        AudioAccess,
        TWAINAccess,
        LocalIME,
        Input,
        ArtificialMonitorLayout
    }

    /// <summary>
    /// Identifies a host callback registered on InteropCallback.
    /// </summary>
    [ComVisible(true)]
    [Guid("198F0B2A-9124-4F59-AC0D-DEC9941BC881")]
    public enum InteropCallbackFunction
    {
        GetGlobalChannelNumber,
        CreateChannelComms,
        WaitForUIShowup,
        StartOrEndSeamlessModalMode,
        GetSessionMainWindow
    }

    /// <summary>
    /// Identifies an event handler registered on a manager.
    /// </summary>
    [ComVisible(true)]
    [Guid("D5224C3D-23B7-4E0C-9DCA-48DB64B5DDBE")]
    public enum ManagerEventHandler
    {
        OnStatusChanged,
        OnStopped
    }

    /// <summary>
    /// Identifies the settings callback (fetch or store) registered on a callback manager.
    /// </summary>
    [ComVisible(true)]
    [Guid("B925F3DB-1EB4-4C2E-91F9-268C1811438F")]
    public enum SettingsCallbackFunction
    {
        Get,
        Set
    }

    /// <summary>
    /// Where a USB device is connected. Other stands for every state that is not this session,
    /// unknown text included.
    /// </summary>
    [ComVisible(true)]
    [Guid("583958B7-1BF8-4972-8BAF-DFEF8F862B44")]
    public enum UsbDeviceConnectionStatus
    {
        ThisSession,
        Other
    }

    [ComVisible(true)]
    [Guid("33A9603F-820E-467B-BB57-F82F50787F04")]
    public enum DisplayMode
    {
        ActualSize
    }

    /// <summary>
    /// The member names are the text that travels in the LocalIME messages.
    /// </summary>
    [ComVisible(true)]
    [Guid("91C58047-BD1F-4B54-883A-043E83D92F38")]
    public enum LocalIMEMode
    {
        Off
    }

    /// <summary>
    /// The member names are the text that travels in the LocalIME messages.
    /// </summary>
    [ComVisible(true)]
    [Guid("5648E1ED-6475-4A10-AC5B-354D9948C805")]
    public enum IMEPageShownMode
    {
    }
}
