/*
 * Carries two strings, a default name and a server name, as a COM-visible struct.
 */
using System.Runtime.InteropServices;
namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [Guid("CE6FC689-A980-49F3-86CD-D7D8D999B88E")]
    public struct WCSettingsData
    {
        public string DefWebCamName;
        public string ServerName;
    }
}
