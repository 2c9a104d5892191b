using System;
using System.Runtime.InteropServices;
using System.Text;
using Dazzle.ResourceProvider;

namespace Dazzle.PNAgent
{
    /// <summary>
    /// The details a PNAgent request asks for. The image and file-type flags have the values of
    /// the same-named Details; the others are PNAgent's own.
    /// </summary>
    [Flags]
    public enum PNADetails : uint
    {
        None = 0,
        Icon16 = Details.Icon16,
        Icon32 = Details.Icon32,
        Icon48 = Details.Icon48,
        Icon256 = Details.Icon256,
        RawIcon16 = Details.RawIcon16,
        RawIcon32 = Details.RawIcon32,
        RawIcon48 = Details.RawIcon48,
        FileTypes = Details.FileTypes,
        BasicDetails = 1u << 16,
        LegacyIcon = 1u << 17,
        RadeOfflineMode = 1u << 18,
        AllIcons = Icon16 | Icon32 | Icon48 | LegacyIcon,
        AllRawIcons = RawIcon16 | RawIcon32 | RawIcon48
    }

    internal static class NativeMethods
    {
        /// <summary>Fills the buffer with the ID of the primary store of the receiver.</summary>
        [DllImport("AppReceiverShim.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetPrimaryStore(StringBuilder primaryStoreId, int size);
    }
}
