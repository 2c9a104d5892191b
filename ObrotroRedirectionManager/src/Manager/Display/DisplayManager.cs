/*
 * Exposes to COM a per-session display settings manager that only relays calls. A host registers
 * Get and Set callbacks, and StoreSettings and RetrieveSettings call them with the base class's
 * session id. IDisplaySettings objects pass through unchanged. The native-pointer RegisterCallback
 * overload picks the delegate type for the code, wraps the pointer and then defers to the delegate
 * overload, which stores it. The base class pipe hooks are overridden with empty bodies.
 */
using System;

using System.Runtime.InteropServices;
using System.Security.Permissions;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.Display
{
    [System.Runtime.InteropServices.GuidAttribute("B6A4F036-4A8E-436F-864F-764F2DCBB158")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class DisplayManager : RedirectionManagerBase, COM.IDisplayManager
    {

        /// <summary>
        /// The native Set callback must match this signature, since Marshal builds the delegate
        /// from it.
        /// </summary>
        public delegate bool Delegate_for_StoreSettings(int sessionUniqueId, IDisplaySettings settings);
        public Delegate_for_StoreSettings storeSettings;

        public delegate IDisplaySettings Delegate_for_RetrieveSettings(int sessionUniqueId);
        /// <summary>
        /// Null until a Get callback is registered.
        /// </summary>
        public Delegate_for_RetrieveSettings retrieveSettings;

        /// <summary>
        /// Callers linking to this constructor need unmanaged-code permission. The name string
        /// "CTXDSPLY" and the false flag go to the base class as they stand.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public DisplayManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent) :
            base(sessionUniqueId, callbacks, "CTXDSPLY", parent, false)
        {
            CdfLogger.TraceEntryExitLog("DisplayManager::DisplayManager : Entry and Exit");
        }

        
        //
        // Methods of COM.IDisplayManager
        //
        #region IDisplayManager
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
            // Codes other than Get and Set are ignored. A delegate of the wrong type for its code
            // throws on the cast.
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

        public bool StoreSettings(IDisplaySettings settings)
        {
            // Requires a registered Set callback; with none the field is null and the call throws
            // NullReferenceException.
            return storeSettings(SessionId, settings);
        }

        public IDisplaySettings RetrieveSettings()
        {
            // Returns the Get callback's result as is, and likewise requires that callback to be
            // registered first.
            return retrieveSettings(SessionId);
        }
        #endregion IDisplayManager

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
