using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [Guid("1955423F-5F1F-46DF-A7C0-AFF170351800")]
    public struct DisplaySettingsData
    {
        public DisplayMode displayMode;
    }

    [ComVisible(true)]
    [Guid("EB45F85C-8783-478A-AF7A-6305661B9B09")]
    public struct LocalIMESettingsData
    {
        public LocalIMEMode IMEMode;
        [MarshalAs(UnmanagedType.BStr)] public string LearnMoreURL;
        public IMEPageShownMode IMEPageShownMode;
    }

    [ComVisible(true)]
    [Guid("A963904C-B097-4FFE-8D85-1A65D1547A93")]
    public struct RelativeMouseSettings
    {
        [MarshalAs(UnmanagedType.Bool)] public bool RelativeMouseSupportedByHost;
        [MarshalAs(UnmanagedType.Bool)] public bool RelativeMouseSuppportedByFeature;
        [MarshalAs(UnmanagedType.Bool)] public bool RelativeMouseEnabledByUser;
    }

    [ComVisible(true)]
    [Guid("911BA86B-2E99-4B48-8453-CC9241CE199A")]
    public struct ArtificialMonitorLayoutSettingsData
    {
        public ArtificialMonitorLayout ArtificialMonitorLayout;
    }
}
