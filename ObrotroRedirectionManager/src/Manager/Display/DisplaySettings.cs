/*
 * Keeps one display settings record for COM callers, read and replaced whole through Get and Set.
 */
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Display
{
    [System.Runtime.InteropServices.GuidAttribute("37344F01-EF11-45B8-90EB-5FFF94A07EC0")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]

    public class DisplaySettings : IDisplaySettings
    {

        #region CDO-1.0 Data members
        private DisplaySettingsData _data;

        public DisplaySettings()
        {
            CdfLogger.TraceEntryExitLog("DisplaySettings::DisplaySettings : Entry");
            // New instances start in actual-size display mode; other fields keep their default
            // values until Set is called.
            _data.displayMode = DisplayMode.ActualSize;
            CdfLogger.TraceEntryExitLog("DisplaySettings::DisplaySettings : Exit");
        }

        public DisplaySettingsData Get()
        {
            return _data;
        }
        public void Set(DisplaySettingsData data)
        {
            // Overwrites every field of the record, display mode included.
            _data = data;
        }
        #endregion
    }
}
