using System;

using System.Runtime.InteropServices;
using System.Security.Permissions;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.WC
{
    /// <summary>
    /// Webcam settings (the default webcam per server) are stored and fetched by native callbacks
    /// keyed on the session id; nothing travels over the channel.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("287F9B57-454D-45F0-9E59-B6E21EF53CD5")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class WCManager : RedirectionManagerBase, COM.IWCManager
    {

        public delegate bool Delegate_for_StoreSettings(int sessionUniqueId, IWCSettings settings);
        public Delegate_for_StoreSettings storeSettings;

        public delegate IWCSettings Delegate_for_RetrieveSettings(int sessionUniqueId);
        public Delegate_for_RetrieveSettings retrieveSettings;

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public WCManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent) :
            base(sessionUniqueId, callbacks, "CTXWEBCAM", parent, false)
        {
            CdfLogger.TraceEntryExitLog("WCManager::WCManager : Entry and Exit");
        }

        //
        // Methods of COM.IWCManager
        //
        #region IWCManager
        public void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction)
        {
            System.Type callbackType = null;

            switch (code)
            {
                case SettingsCallbackFunction.Get:
                    callbackType = typeof(Delegate_for_RetrieveSettings);
                    break;
                case SettingsCallbackFunction.Set:
                    callbackType = typeof(Delegate_for_StoreSettings);
                    break;
                default:
                    break;
            }

            RegisterCallback(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, callbackType));
        }

        public void RegisterCallback(SettingsCallbackFunction code, System.Delegate method)
        {
            switch (code)
            {
                case SettingsCallbackFunction.Get:
                    retrieveSettings = (Delegate_for_RetrieveSettings)method;
                    break;
                case SettingsCallbackFunction.Set:
                    storeSettings = (Delegate_for_StoreSettings)method;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Throws NullReferenceException if no Set callback has been registered.
        /// </summary>
        public bool StoreSettings(IWCSettings settings)
        {
            return storeSettings(SessionId, settings);
        }

        /// <summary>
        /// Throws NullReferenceException if no Get callback has been registered.
        /// </summary>
        public IWCSettings RetrieveSettings()
        {
            return retrieveSettings(SessionId);
        }
        #endregion IWCManager

        //
        // Methods of RedirectionManagerBase
        //
        #region RedirectionManagerBase
        protected override void ProcessData(byte[] data)
        {
        }

        protected override void PipeStateChange(bool newActiveState)
        {
        }
        #endregion
    }
}
