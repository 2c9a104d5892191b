/*
 * Forwards storage and retrieval of access settings for its session to callbacks supplied from
 * outside, passing SessionId with every call. Each callback is registered under a Get or Set code,
 * either as a managed delegate or as a native function pointer wrapped in the matching nested
 * delegate type. The Set callback must be registered before StoreSettings is called, and the Get
 * callback before RetrieveSettings.
 */
#region

using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;

#endregion

namespace Obrotro.RedirectionManager.Manager.Security
{
    [
        ComVisible(true), ClassInterface(ClassInterfaceType.None),
        Guid("12CC580F-FB82-495B-85C8-EB2EB28476BA")
    ]
    public sealed class TWAINAccessManager : RedirectionManagerBase, IAccessManager
    {
        public delegate bool Delegate_for_StoreSettings(int sessionUniqueId, IAccessSettings settings);
        /// <summary>
        /// Null until a Set registration. StoreSettings calls it directly, so calling StoreSettings
        /// first throws NullReferenceException.
        /// </summary>
        public Delegate_for_StoreSettings storeSettings = null;

        public delegate IAccessSettings Delegate_for_RetrieveSettings(int sessionUniqueId);
        /// <summary>
        /// Null until a Get registration, which RetrieveSettings needs in the same way.
        /// </summary>
        public Delegate_for_RetrieveSettings retrieveSettings = null;

        /// <summary>
        /// The LinkDemand checks unmanaged code permission on the immediate caller only, when the
        /// call is linked.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode=true)]
        public TWAINAccessManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "", parent, false)
        {
            CdfLogger.TraceEntryExitLog("TWAINAccessManager::TWAINAccessManager : Entry and Exit");
        }

        #region IAccessManager Members
        public void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction)
        {
            Type delegateType = null;
            
            // With a code that is neither Get nor Set, delegateType stays null, and
            // Marshal.GetDelegateForFunctionPointer rejects that with ArgumentNullException.
            switch (code)
            {
                case SettingsCallbackFunction.Get:
                    delegateType = typeof(Delegate_for_RetrieveSettings);
                    break;
                case SettingsCallbackFunction.Set:
                    delegateType = typeof(Delegate_for_StoreSettings);
                    break;
            };

            RegisterCallback(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, delegateType));
        }

        public void RegisterCallback(SettingsCallbackFunction code, Delegate method)
        {
            // A delegate of the wrong type for its code makes the cast throw InvalidCastException.
            // Unmatched codes are ignored.
            switch (code)
            {
                case SettingsCallbackFunction.Get:
                    retrieveSettings = (Delegate_for_RetrieveSettings)method;
                    break;
                case SettingsCallbackFunction.Set:
                    storeSettings = (Delegate_for_StoreSettings)method;
                    break;
            };
        }

        public bool StoreSettings(IAccessSettings settings)
        {
            return storeSettings(SessionId, settings);
        }

        public IAccessSettings RetrieveSettings()
        {
            return retrieveSettings(SessionId);
        }

        #endregion

        #region RedirectionManagerBase Members
        /// <summary>
        /// Left empty: nothing that arrives over the pipe changes this manager's state.
        /// </summary>
        protected override void ProcessData(byte[] data) 
        {
        }

        protected override void PipeStateChange(bool newActiveState) 
        {
        }
        #endregion
    }
}
