/*
 * Packs access permissions into an int and unpacks them. The two lowest bits hold the security
 * setting and bit 2 (value 4) the remember flag. Bit 3 (value 8) is a disabled flag, read inverted
 * into Enabled, and bit 4 (value 0x10) a disable-remembering flag, read inverted into
 * AllowPerisit. The int constructor and SetAbsoluteValue fill all four properties from such a
 * value. GetAbsoluteValue rebuilds a value from Remember and the security setting only.
 */
namespace Obrotro.RedirectionManager.Manager.Security
{
    [System.Runtime.InteropServices.GuidAttribute("1AAB6B53-7918-406B-B1F5-27B4CCC4B6D8")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class AccessSettings : COM.IAccessSettings
    {
        const uint REMEMBER         = 4;
        const uint DISABLED         = 8;
        const uint DISABLE_REMEMBERING = 0x10;

        /// <summary>
        /// Each value equals the two low bits of the packed int, so GetAbsoluteValue can OR the
        /// enum in directly.
        /// </summary>
        public enum icoSecuritySetting
        {
            Prompt = 0,
            Read = 1,
            Read_Write = 2,
            None = 3
        }

        icoSecuritySetting _securitySetting;
        bool _enabled;
        bool _remember;
        bool _allowPersist;

        /// <summary>
        /// These defaults differ from unpacking 0, which gives Prompt with Enabled and AllowPerisit
        /// true. Here every flag is false and the setting is None.
        /// </summary>
        public AccessSettings()
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings : Entry");
            Enabled = false;
            Remember = false;
            securitySetting = icoSecuritySetting.None;
            AllowPerisit = false;
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings : Exit");
        }

        public AccessSettings(int value)
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings(int) : Entry ({0})", value);
            SetAbsoluteValue(value);
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings(int) : Exit");
        }

        public int GetAbsoluteValue()
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::GetAbsoluteValue : Entry");
            // For example, Remember true with Read_Write gives 4 | 2 = 6; Enabled and AllowPerisit
            // are not encoded.
            uint value = 0;
            if (Remember)
                value |= REMEMBER;
            value |= (uint)securitySetting;
            CdfLogger.TraceEntryExitLog("AccessSettings::GetAbsoluteValue : Exit ({0})", value);
            return (int)value;
        }

        public void SetAbsoluteValue(int value)
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::SetAbsoluteValue : Entry ({0})", value);
            // For example, 14 (8 + 4 + 2) gives Remember true, Enabled false, AllowPerisit true
            // and Read_Write.
            Remember = ((value & REMEMBER) != 0);
            Enabled = ((value & DISABLED) == 0);
            AllowPerisit = ((value & DISABLE_REMEMBERING) == 0);
            // Masking with 3 always yields 0 to 3, so exactly one case matches and higher bits
            // never affect the setting.
            switch (value & 0x03)
            {
                case 0: 
                    securitySetting = icoSecuritySetting.Prompt;
                    break;
                case 1:
                    securitySetting = icoSecuritySetting.Read;
                    break;
                case 2:
                    securitySetting = icoSecuritySetting.Read_Write;
                    break;
                case 3:
                    securitySetting = icoSecuritySetting.None;
                    break;
            }
            CdfLogger.TraceEntryExitLog("AccessSettings::SetAbsoluteValue : Exit");
        }

        #region Member variables
        public icoSecuritySetting securitySetting
        {
            get { return _securitySetting; }
            set { _securitySetting = value; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public bool Remember
        {
            get { return _remember; }
            set { _remember = value; }
        }
        public bool AllowPerisit
        {
            get { return _allowPersist; }
            set { _allowPersist = value; }
        }

        public void SetEnabled(bool value)
        {
            Enabled = value;
        }
        #endregion
    }
}
