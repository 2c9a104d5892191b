//------------------------------------------------------------------------
// 
// InputManager class definition
//
//------------------------------------------------------------------------

namespace Obrotro.RedirectionManager.Manager.Input
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Xml;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Threading;

    using COM = Obrotro.RedirectionManager.COM;
    using Manager = Obrotro.RedirectionManager.Manager;
    using Obrotro.RedirectionManager.Manager.Common;

    /// <summary>
    /// This class provides the management of the Input SVC 
    /// </summary>
    [ComVisible(true)]
    [Guid("8F2D9584-456E-40BF-BDCC-5F40CE14E07D")]
    public sealed class InputManager : RedirectionManagerBase, COM.IInputManager
    {
        private readonly InputSettings _settingsdata = new InputSettings();

        /// <summary>
        /// Manager constructor
        /// </summary>
        /// <param name="sessionUniqueId">sessionUniqueId</param>
        /// <param name="callbacks">interop callback function pointers. Queries interop for only the functions it needs and stores them.</param>
        /// <param name="parent">Handle to parent window</param>
        public InputManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent) : base(sessionUniqueId, callbacks, "CTXICA ", parent, false)
        {
            CdfLogger.TraceEntryExitLog("InputManager::InputManager::Constructor");
        }

        /// <summary>
        /// Override for process data, this is a pure virtual method in the base class, it is called when data
        /// is recieved back from the virtual channel.
        /// </summary>
        /// <param name="data">data recieved</param>
        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("InputManager::ProcessData: Entry");
            // A null buffer throws from MemoryStream here, before any logging of the tag. An
            // exception thrown by the reader after this point skips the Close below.
            MemoryStream stream = new MemoryStream(data);
            XmlReader reader = XmlReader.Create(stream);
            Trace.WriteLine("Received: " + reader.ToString());

            if (reader.Read())
            {
                CdfLogger.TraceMessage("InputManager::ProcessData: processing tag {0} ", reader.Name);

                // The first node read must be the RespRelativeMouseData element. A leading XML
                // declaration or whitespace node makes Read stop there, and the whole payload is
                // then traced as an incorrect tag.
                if (reader.Name == "RespRelativeMouseData")
                {
                    // Holding this lock is what makes the Pulse below legal. It also keeps
                    // RetrieveSettings from returning while the three fields are only partly
                    // updated.
                    lock (_settingsdata)
                    {

                        // ReadToFollowing only moves forward. HostSupported, FeatureSupported and
                        // EnableRelativeMouse must arrive in this order. A tag that appears before
                        // one already read is skipped and keeps its old value.
                        if (reader.ReadToFollowing("HostSupported"))
                        {
                            // Any text other than "true" in any letter case, including empty text,
                            // is stored as false.
                            _settingsdata.HostSupported = (reader.ReadString().ToLower() == "true");
                        }
                        else
                        {
                            Trace.WriteLine("ProcessData: Failed to find HostSupported flag");
                        }

                        if (reader.ReadToFollowing("FeatureSupported"))
                        {
                            _settingsdata.FeatureSupported = (reader.ReadString().ToLower() == "true");
                        }

                        if (reader.ReadToFollowing("EnableRelativeMouse"))
                        {
                            _settingsdata.EnableRelativeMouse = (reader.ReadString().ToLower() == "true");
                        }
                        // Wakes one thread waiting in RetrieveSettings. The pulse is sent even
                        // when some tags were missing, so the waiter may see a partial update.
                        // Fields with no matching tag keep their earlier values.
                        Monitor.Pulse(_settingsdata);
                    }
                }
                else
                {
                    CdfLogger.TraceError("InputManager::ProcessData Incorrect tag <{0}>detected", reader.Name);
                }
            }
            else
            {
                CdfLogger.TraceError("InputManager::ProcessData Failed to read data from engine");
            }
            stream.Close();
            CdfLogger.TraceEntryExitLog("InputManager::ProcessData: Exit");
        }

        /// <summary>
        /// Store the original Original Setting
        /// </summary>
        /// <param name="settings">IInputSettings variable</param>
        /// <returns>true on success, else false</returns>
        public bool StoreSettings(COM.IInputSettings settings)
        {
            CdfLogger.TraceEntryExitLog("InputManager::StoreSettings:Entry");
            // The COM interface is cast to the concrete class. Any other implementation of
            // IInputSettings throws InvalidCastException here.
            InputSettings theSettings = (InputSettings)settings;
            // Save settings and store them in the class.
            StringBuilder sbSettings = new StringBuilder("<SetRelativeMouseData>");
            sbSettings.Append("<EnableRelativeMouse>");
            // Only EnableRelativeMouse is sent. bool.ToString gives "True" or "False", and this is
            // lower-cased to match the "true" comparison in ProcessData.
            sbSettings.Append(theSettings.EnableRelativeMouse.ToString().ToLower());
            sbSettings.Append("</EnableRelativeMouse>");
            sbSettings.Append("</SetRelativeMouseData>");
            Trace.WriteLine("Sending settings: " + sbSettings.ToString());
            TransmitData(Encoding.UTF8.GetBytes(sbSettings.ToString()));
            CdfLogger.TraceEntryExitLog("InputManager::StoreSettings:Exit");
            // This returns true once the data has been handed to TransmitData. There is no reply
            // or confirmation check.
            return true;

        }

        /// <summary>
        /// Retrieves the Host And Users Settings
        /// </summary>
        /// <returns>Input Settings</returns>
        public COM.IInputSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("InputManager::RetrieveSettings:Entry");
            InputSettings settings = new InputSettings();

            lock (_settingsdata)
            {
                // The waiting loop runs at most twice. If no response arrives, the caller waits
                // about 10 seconds and then gets whatever values are left from before.
                int iRetries = 2;
                // The request is sent while the lock is held, so the Pulse from ProcessData can
                // only happen once Wait has released the lock. This means the reply cannot be lost
                // between the send and the wait.
                TransmitData(Encoding.UTF8.GetBytes("<ReqRelativeMouseData></ReqRelativeMouseData>"));

                // Need to wait until the data has come in or we have waited twice
                do
                {
                    // Wait 5 seconds for a monitor event, then retry
                    if (Monitor.Wait(_settingsdata, 5000))
                    {
                        break;
                    }
                    else
                    {
                        // we have timed out, let the pipe statechange cleanup
                        PipeStateChange(false);
                    }
                } while (--iRetries > 0);

                // The caller gets a copy taken under the lock, so later responses do not change
                // the object it holds.
                settings.Set(_settingsdata.Get());
            }
            CdfLogger.TraceEntryExitLog("InputManager::RetrieveSettings:Exit");
            return settings;
        }

        /// <summary>
        /// Dump the settings, a filler, for now.
        /// </summary>
        protected void DumpSettings()
        {
            Trace.WriteLine("DumpSettings: Host Supported:" + _settingsdata.HostSupported.ToString()
                + " stored user setting: " + _settingsdata.EnableRelativeMouse.ToString());
        }

        /// <summary>
        /// This function is an override, it is called when the channel is "closed", this is
        /// normally when the ICA session is ended.
        /// </summary>
        /// <param name="newActiveState">Indicates if the state is becoming active, or inactive</param>
        protected override void PipeStateChange(bool newActiveState)
        {
            CdfLogger.TraceEntryExitLog("InputManager::PipeStateChange: Entry new state {0}", newActiveState);
            if (!newActiveState)
            {
                lock (_settingsdata)
                {
                    // Unblocks a RetrieveSettings caller when the channel goes inactive, so it
                    // stops waiting early with the stale values. A change to the active state
                    // needs no wake-up.
                    Monitor.Pulse(_settingsdata);
                }
            }
            CdfLogger.TraceEntryExitLog("InputManager::PipeStateChange: Exit");
        }
    }
}
