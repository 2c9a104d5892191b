/*
 * Wraps a local IME settings record for COM callers, exposing its fields as properties and the
 * whole record through Get and Set. RetrieveSettings uses Get and Set to copy a reply into a fresh
 * object.
 */
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.LocalIME
{
    [System.Runtime.InteropServices.GuidAttribute("73D9E69B-7EC0-4CEE-AA14-BC3E6737C2AC")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]

    public class LocalIMESettings : ILocalIMESettings
    {

        #region CDO-1.0 Data members
        private LocalIMESettingsData _data;

        /// <summary>
        /// Named FeatureState here but stored in the record's IMEMode field. It is the value
        /// StoreSettings transmits inside LocalIMEMode.
        /// </summary>
        public LocalIMEMode FeatureState
        {
            get { return _data.IMEMode; }
            set { _data.IMEMode = value; }
        }

        public string LearnMoreURL
        {
            get { return _data.LearnMoreURL; }
            set { _data.LearnMoreURL = value; }
        }

        /// <summary>
        /// Backed by the record's IMEPageShownMode field, which the constructor leaves at its
        /// default.
        /// </summary>
        public IMEPageShownMode IsIMEPageShown
        {
            get { return _data.IMEPageShownMode; }
            set { _data.IMEPageShownMode = value; }
        }

        public LocalIMESettings()
        {
            CdfLogger.TraceEntryExitLog("LocalIMESettings::LocalIMESettings : Entry");
            _data.IMEMode = LocalIMEMode.Off;
            // Starts empty rather than null, until a settings reply supplies a value.
            _data.LearnMoreURL = "";
            CdfLogger.TraceEntryExitLog("LocalIMESettings::LocalIMESettings : Exit");
        }

        public LocalIMESettingsData Get()
        {
            return _data;
        }
        public void Set(LocalIMESettingsData data)
        {
            _data = data;
        }
        #endregion
    }
}
