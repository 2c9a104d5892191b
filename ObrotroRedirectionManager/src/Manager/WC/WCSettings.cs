using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.WC
{
    /// <summary>
    /// COM wrapper holding a copy of the webcam data struct.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("017A58C6-8F88-4E16-A59A-2201DEE516CE")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class WCSettings : IWCSettings
    {
        private WCSettingsData _data;

        /// <summary>
        /// Returns by value; changes to the result apply only after Set is called.
        /// </summary>
        public WCSettingsData Get()
        {
            return _data;
        }
        public void Set(WCSettingsData data)
        {
            _data = data;
        }
    }
}
