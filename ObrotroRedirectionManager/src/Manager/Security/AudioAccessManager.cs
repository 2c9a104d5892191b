/*
 * Exposes to COM a per-session audio access manager that holds no settings itself. A host
 * registers Get and Set callbacks, and StoreSettings and RetrieveSettings call them with the base
 * class's session id. IAccessSettings objects pass through unchanged. The native-pointer
 * RegisterCallback overload converts the pointer to the delegate type for the code and passes it
 * on to the delegate overload. The base class pipe hooks are empty.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.Security
{
    [System.Runtime.InteropServices.GuidAttribute("B5DB8ED9-5CC9-4B51-A520-EEE3ED2AACA6")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class AudioAccessManager : RedirectionManagerBase, COM.IAccessManager
    {
        /// <summary>
        /// The native Set callback must have exactly this signature, since the marshaller builds
        /// the delegate from it.
        /// </summary>
        public delegate bool Delegate_for_StoreSettings(int sessionUniqueId, IAccessSettings settings);
        public Delegate_for_StoreSettings storeSettings;

        public delegate IAccessSettings Delegate_for_RetrieveSettings(int sessionUniqueId);
        public Delegate_for_RetrieveSettings retrieveSettings;

        /// <summary>
        /// Callers linking to this constructor need unmanaged-code permission. The name string
        /// "CTXADACCSS" and the false flag go to the base class as they stand.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public AudioAccessManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent) :
            base(sessionUniqueId, callbacks, "CTXADACCSS", parent, false)
        {
            CdfLogger.TraceEntryExitLog("AudioAccessManager::AudioAccessManager : Entry and Exit");
        }

        //
        // Methods of COM.IAccessManager
        //
        #region IAccessManager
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

            // The code decides the delegate type, and the native function must match it, because
            // the delegate overload casts to exactly that type.
            RegisterCallback(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, callbackType));
        }

        public void RegisterCallback(SettingsCallbackFunction code, System.Delegate method)
        {
            // Unknown codes are ignored, and a repeat registration for a code replaces the
            // previous callback.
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

        public bool StoreSettings(IAccessSettings settings)
        {
            // Throws if no Set callback has been registered, since the field is still null.
            return storeSettings(SessionId, settings);
        }

        public IAccessSettings RetrieveSettings()
        {
            // Returns the Get callback's result as is, and likewise requires that callback to be
            // registered first.
            return retrieveSettings(SessionId);
        }
        #endregion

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
