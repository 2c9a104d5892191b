using System;
using System.Runtime.InteropServices;
using Obrotro.Diagnostics;
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Input
{
    /// <summary>
    /// Represents input settings for redirection manager
    /// </summary>
    [ComVisible(true)]
    [Guid("9A3DB6DE-527C-49C7-8860-034AB59BB036"), ClassInterface(ClassInterfaceType.None)] 
    public class InputSettings : IInputSettings
    {
        /// <summary>
        /// The three properties below read and write this field directly.
        /// </summary>
        RelativeMouseSettings _setting;
        /// <summary>
        /// Represents host support for relative mouse
        /// </summary>
        public bool HostSupported
        {
            get { return _setting.RelativeMouseSupportedByHost; }
            set { _setting.RelativeMouseSupportedByHost = value; }
        }

        /// <summary>
        /// Represents feature support for relative mouse
        /// </summary>
        public bool FeatureSupported
        {
            get { return _setting.RelativeMouseSuppportedByFeature; }
            set { _setting.RelativeMouseSuppportedByFeature = value; }
        }

        /// <summary>
        /// Represents user setting for relative mouse
        /// </summary>
        public bool EnableRelativeMouse
        {
            get { return _setting.RelativeMouseEnabledByUser; }
            set { _setting.RelativeMouseEnabledByUser = value; }
        }

        /// <summary>
        /// Input setting constructor
        /// </summary>
        public InputSettings()
        {
            CdfLogger.TraceEntryExitLog("InputSettings::InputSettings:Entry", new object[] { });
            // All three flags start false until a caller sets them.
            _setting.RelativeMouseSupportedByHost = false;
            _setting.RelativeMouseSuppportedByFeature = false;
            _setting.RelativeMouseEnabledByUser = false;
            CdfLogger.TraceEntryExitLog("InputSettings::InputSettings:Exit", new object[] { });
        }

        /// <summary>
        /// Get method to get the input setting class
        /// </summary>
        /// <returns>RelativeMouseSettings</returns>
        public Obrotro.RedirectionManager.COM.RelativeMouseSettings Get()
        {    
            return _setting;
        }

        /// <summary>
        /// Set method to set the input setting class
        /// </summary>
        public void Set(RelativeMouseSettings data)
        {
            // This replaces all three flags at once. Any value set earlier through the properties
            // is overwritten.
            _setting = data;
        }
    }
}
