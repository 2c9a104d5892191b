/*
 * Holds one artificial monitor layout settings record behind a COM-visible class, and lets callers
 * read and replace it as a whole through Get and Set.
 */
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.ArtificialMonitorLayout
{
    [System.Runtime.InteropServices.GuidAttribute("A48D9E09-0C18-45F0-9852-E462336ADD56")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]

    public class ArtificialMonitorLayoutSettings : IArtificialMonitorLayoutSettings
    {

        #region CDO-1.0 Data members
        /// <summary>
        /// Backing record; its layout field is the only one the constructor gives a value.
        /// </summary>
        private ArtificialMonitorLayoutSettingsData _data;

        public ArtificialMonitorLayoutSettings()
        {
            CdfLogger.TraceEntryExitLog("ArtificialMonitorLayoutSettings::ArtificialMonitorLayoutSettings : Entry");
            // A fresh instance reports a one-monitor layout until Set replaces the record.
            _data.ArtificialMonitorLayout = COM.ArtificialMonitorLayout.OneMonitor;
            CdfLogger.TraceEntryExitLog("ArtificialMonitorLayoutSettings::ArtificialMonitorLayoutSettings : Exit");
        }

        public ArtificialMonitorLayoutSettingsData Get()
        {
            return _data;
        }
        public void Set(ArtificialMonitorLayoutSettingsData data)
        {
            // Replaces the whole record, layout included, with what the caller passes.
            _data = data;
        }

        #endregion
    }
}
