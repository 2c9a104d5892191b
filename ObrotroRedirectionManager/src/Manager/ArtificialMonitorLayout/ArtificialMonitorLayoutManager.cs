/*
 * Exposes to COM a per-session manager for artificial monitor layout settings. It keeps no
 * settings of its own and forwards every store and retrieve to two callbacks supplied by the host.
 * A caller first registers a Get and a Set callback through either RegisterCallback overload. The
 * native-pointer overload converts the pointer to the matching delegate type and hands it to the
 * managed overload, which keeps it in a public field. StoreSettings and RetrieveSettings then
 * invoke those fields with the session id held by the base class, and the base class pipe hooks
 * are left empty.
 */
using System;

using System.Runtime.InteropServices;
using System.Security.Permissions;

using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.ArtificialMonitorLayout
{
    [System.Runtime.InteropServices.GuidAttribute("A197476F-03FA-4443-B1AE-638F5CE2D841")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]

    public sealed class ArtificialMonitorLayoutManager : RedirectionManagerBase, COM.IArtificialMonitorLayoutManager
    {
        /// <summary>
        /// Signature of the native Set callback. The pointer given for SettingsCallbackFunction.Set
        /// must match it, because the marshaller builds the delegate from this type.
        /// </summary>
        public delegate bool Delegate_for_StoreSettings(int sessionUniqueId, IArtificialMonitorLayoutSettings settings);
        /// <summary>
        /// Null until a Set callback is registered. StoreSettings calls it without a check, so
        /// registration has to come first.
        /// </summary>
        public Delegate_for_StoreSettings storeSettings;

        public delegate IArtificialMonitorLayoutSettings Delegate_for_RetrieveSettings(int sessionUniqueId);
        public Delegate_for_RetrieveSettings retrieveSettings;

        /// <summary>
        /// LinkDemand requires direct callers of this constructor to hold unmanaged-code
        /// permission. The name string and the false flag go to the base class as they stand.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode=true)]
        public ArtificialMonitorLayoutManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent) :
            base(sessionUniqueId, callbacks, "CTXMNLT", parent, false)
        {
            CdfLogger.TraceEntryExitLog("ArtificialMonitorLayoutManager::ArtificialMonitorLayoutManager : Entry and Exit");
        }

        /// <summary>
        /// Wraps a native function pointer as the delegate type matching the code and stores it
        /// through the Delegate overload.
        /// </summary>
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

            // The managed overload casts to the exact delegate type, so the type chosen above has
            // to be the one expected for the same code.
            RegisterCallback(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, callbackType));
        }

        /// <summary>
        /// Sets the callbacks for both registration paths; a repeat registration for a code
        /// overwrites the previous one.
        /// </summary>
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

        #region IArtificialMonitorLayoutManager
        public bool StoreSettings(IArtificialMonitorLayoutSettings settings)
        {
            CdfLogger.TraceEntryExitLog("ArtificialMonitorLayoutManager::StoreSettings : Entry");
            // Returns whatever the host callback reports; no value is checked or kept here.
            bool retVal = storeSettings(SessionId, settings);
            CdfLogger.TraceEntryExitLog("ArtificialMonitorLayoutManager::StoreSettings : Exit");
            return retVal;
        }

        public IArtificialMonitorLayoutSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("ArtificialMonitorLayoutManager::RetrieveSettings : Entry");
            // Hands the object from the Get callback straight back to the COM caller, with no
            // check or copy in between.
            IArtificialMonitorLayoutSettings retVal = retrieveSettings(SessionId);
            CdfLogger.TraceEntryExitLog("ArtificialMonitorLayoutManager::RetrieveSettings : Exit");
            return retVal;
        }
        #endregion

        /// <summary>
        /// Empty body, so data arriving through the base class has no effect on this manager.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
        }

        protected override void PipeStateChange(bool newActiveState)
        {
        }
    }
}
