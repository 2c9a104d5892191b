/*
 * Runs the local IME feature over the base class pipe by exchanging small XML messages with the
 * host. Incoming messages reach ProcessData. There a driver status message sets isActive, and a
 * settings reply fills the shared SettingsData object and pulses it. RetrieveSettings sends a
 * request while holding the SettingsData lock and waits on it for that pulse. PipeStateChange also
 * pulses it when the pipe is lost, so a waiting caller returns. SettingsData is both the cached
 * reply and the lock, so every read or write of it goes through Monitor.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.LocalIME
{
    [System.Runtime.InteropServices.GuidAttribute("3733CC70-3471-48BF-82B6-0117F2312FA8")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]

    public sealed class LocalIMEManager : RedirectionManagerBase, COM.ILocalIMEManager
    {
        /// <summary>
        /// Callers linking to this constructor need unmanaged-code permission. The name string,
        /// trailing space included, and the true flag go to the base class as they stand.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public LocalIMEManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent) :
            base(sessionUniqueId, callbacks, "CTXIME ", parent, true)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::LocalIMEManager : Entry and Exit");
        }

        /// <summary>
        /// Shared between ProcessData and RetrieveSettings and used as their lock and wait object.
        /// It is readonly, so both always lock the same instance.
        /// </summary>
        private readonly LocalIMESettings SettingsData = new LocalIMESettings();

        // Called by the RedirectionManagerBase when there is incoming data from the RDP host side.
        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::ProcessData : Entry");
            var stream = new MemoryStream(data);
            XmlReader xmlReader = XmlReader.Create(stream);

            // Only the first node is inspected, so the message element has to be the very first
            // node in the payload. Anything before it, such as a declaration, lands in the default
            // branch.
            if (xmlReader.Read())
            {
                // Pull something of interest from the XML
                CdfLogger.TraceMessage("LocalIMEManager::ProcessData : processing tag {0} ", xmlReader.Name);
                switch (xmlReader.Name)
                {
                    case "LocalIMEDriverStatus":
                        // Moves to the element's text. For example,
                        // <LocalIMEDriverStatus>Ready</LocalIMEDriverStatus> makes isActive true,
                        // while any other text, or none, makes it false.
                        if (!xmlReader.Read()) break;
                        // In case the driver(host) is alive, we should get a response
                        isActive = xmlReader.Value=="Ready";
                        OnStatusActiveChanged();
                        break;

                    case "LocalIMERetrieveSettings":
                        // Taking the lock here waits until a RetrieveSettings caller has released
                        // it inside Monitor.Wait, so the reply is never written while that caller
                        // reads SettingsData.
                        Monitor.Enter(SettingsData);
                        try
                        {
                            // ReadToFollowing only moves forward, so the three elements are found
                            // only in this order. An element that is absent leaves its previous
                            // value in SettingsData.
                            if (xmlReader.ReadToFollowing("FeatureState"))
                            {
                                // Enum.Parse throws on an unknown name; the lock is still released
                                // below.
                                SettingsData.FeatureState = (LocalIMEMode)Enum.Parse(typeof(LocalIMEMode), xmlReader.ReadString());
                            }

                            if (xmlReader.ReadToFollowing("LearnMoreURL"))
                            {
                                SettingsData.LearnMoreURL = xmlReader.ReadString();
                            }

                            if (xmlReader.ReadToFollowing("IsIMEPageShown"))
                            {

                                SettingsData.IsIMEPageShown = (IMEPageShownMode)Enum.Parse(typeof(IMEPageShownMode), xmlReader.ReadString());
                            }

                            // Wakes a caller waiting in RetrieveSettings. With no waiter, the
                            // pulse is lost and only the updated SettingsData remains.
                            Monitor.Pulse(SettingsData);
                        }
                        finally
                        {
                            Monitor.Exit(SettingsData);
                        }
                        break;

                    default:
                        // Logs the whole payload decoded as UTF-8, not just the tag name.
                        CdfLogger.TraceError("LocalIMEManager::ProcessData : unknown tag {0}", System.Text.Encoding.UTF8.GetString(data));
                        break;
                }
            }
            stream.Close();
            CdfLogger.TraceEntryExitLog("LocalIMEManager::ProcessData : Exit");
        }

        //
        // Methods of COM.ILocalIMEManager
        //

        #region COM.ILocalIMEManager
        public bool StoreSettings(ILocalIMESettings settings)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::StoreSettings : Entry");
            // The cast requires the concrete LocalIMESettings; any other ILocalIMESettings
            // implementation throws InvalidCastException.
            LocalIMESettings Settings = (LocalIMESettings)settings;
            if (isActive)
            {
                // Only FeatureState is sent. For Off the message is
                // <LocalIMEStoreSettings><LocalIMEMode>Off</LocalIMEMode></LocalIMEStoreSettings>.
                StringBuilder xmlMsg = new StringBuilder("<LocalIMEStoreSettings>");
                xmlMsg.Append("<LocalIMEMode>");
                xmlMsg.Append(Settings.FeatureState.ToString());
                xmlMsg.Append("</LocalIMEMode>");
                xmlMsg.Append("</LocalIMEStoreSettings>");
                TransmitData(Encoding.UTF8.GetBytes(xmlMsg.ToString()));
            }
            else
            {
                CdfLogger.TraceMessage("LocalIMEManager::StoreSettings : LocalIME manager is not active");
            }
            CdfLogger.TraceEntryExitLog("LocalIMEManager::StoreSettings : Exit ({0})", isActive);
            // True only means the message was handed to TransmitData, not that the host applied
            // it.
            return isActive;
        }

        public ILocalIMESettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::RetrieveSettings : Entry");
            // Callers get this default instance whenever the manager is inactive or the wait ends
            // with isActive false.
            ILocalIMESettings Settings = new LocalIMESettings();
            // A timed-out request is sent once more; only when that one times out too is the pipe
            // taken as lost, and the final isActive check returns defaults.
            int retryCount = 2;
            if (isActive)
            {
                // The lock is taken before the request goes out, so a fast reply cannot pulse
                // before this thread is waiting. ProcessData blocks on the lock, which
                // Monitor.Wait releases.
                Monitor.Enter(SettingsData);
                TransmitData(Encoding.UTF8.GetBytes("<LocalIMERetrieveSettings></LocalIMERetrieveSettings>"));
                /* On receiving a request, the host will send a LocalIMERetrieveSettings response */
                do
                {
                    // Wait returns true on a pulse from either ProcessData or PipeStateChange, and
                    // the isActive check below tells the two apart.
                    if (Monitor.Wait(SettingsData, 5000)) break;

                    retryCount--;
                    CdfLogger.TraceError("LocalIMEManager::RetrieveSettings : Timeout while waiting for LocalIMESettings. Attempt = {0}", retryCount);
                    // When the second wait also times out, retryCount reaches 0 and
                    // PipeStateChange(false) runs on this thread. Monitor is re-entrant, so its
                    // lock and pulse succeed and isActive ends false. That gives at most two 5000
                    // ms waits before defaults are returned.
                    if (retryCount > 0)
                        TransmitData(Encoding.UTF8.GetBytes("<LocalIMERetrieveSettings></LocalIMERetrieveSettings>"));
                    else
                        PipeStateChange(false);
                } while (retryCount > 0);
                
                if (isActive)
                {
                    // Returns a copy taken under the lock, so a later reply does not change what
                    // the caller holds.
                    Settings.Set(SettingsData.Get());
                }
                Monitor.Exit(SettingsData);
            }
            CdfLogger.TraceEntryExitLog("LocalIMEManager::RetrieveSettings : Exit");
            return Settings;
        }
        #endregion

        protected override void PipeStateChange(bool newActiveState)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::PipeStateChange : Entry (new state {0})", newActiveState);
            // Only a change from active to inactive acts here. Becoming active does nothing, since
            // isActive turns true only through a Ready driver status.
            if (isActive && !newActiveState)
            {
                CdfLogger.TraceMessage("LocalIMEManager::PipeStateChange : We seem to have lost the pipe");
                isActive = false;
                OnStatusActiveChanged();

                /* Let RetrieveSettings() know that it will not be getting further responses. Note that
                   Pulse() will wake up the Monitor.Wait() in RetrieveSettings(). */
                Monitor.Enter(SettingsData);
                Monitor.Pulse(SettingsData);
                Monitor.Exit(SettingsData);
            }
            CdfLogger.TraceEntryExitLog("LocalIMEManager::PipeStateChange : Exit");
        }

        public override void Stop()
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::Stop : Entry");
            // Clears isActive and raises the status and stopped events before the base class
            // stops.
            isActive = false;
            OnStatusActiveChanged();
            OnStopped();
            base.Stop();
            CdfLogger.TraceEntryExitLog("LocalIMEManager::Stop : Exit");
        }
    }
}
