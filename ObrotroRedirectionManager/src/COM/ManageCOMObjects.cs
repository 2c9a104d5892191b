//------------------------------ ------------------------------------------
// ManageCOMObjects.cs
// Contains simple object definitions when passing data around the COM Interfaces
//
//------------------------------------------------------------------------

namespace Obrotro.RedirectionManager.COM
{
    using System;
    using System.Runtime.InteropServices;
    using System.Drawing;

    /// <summary>
    /// GUID registration. Combining with the interface is the best way to get new GUIDs
    /// </summary>
    [Guid("F7906376-78E9-4AC9-A168-7F8B935B838C")]
    [ComVisible(true)]
    public struct ArtificialMonitor
    {
        /// <summary>
        /// Monitor layout rectangle in user visible terms
        /// </summary>
        public RectangleF LayoutRect;
        /// <summary>
        /// Monitor layout dpi, this should be derived as the 
        /// average of the dpi x and dpi y values for the host
        /// monitor (derived via derivedpiforhost) times the host's scale value.
        /// </summary>
        public float DPI;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="layoutRect">Monitor layout rectangle</param>
        /// <param name="dpi">Monitor layout dpi</param>
        public ArtificialMonitor(RectangleF layoutRect, float dpi)
        {
            LayoutRect = layoutRect;
            DPI = dpi;
        }
    } // struct ArtificialMonitor

    /// <summary>
    /// GUID registration. Combining with the interface is the best way to get new GUIDs
    /// </summary>
    [Guid("F00EB91C-CCE6-4DAA-B330-EBB225EC9AEA")]
    [ComVisible(true)]
    public struct ArtificialMonitorLayout
    {
        private int primaryMonitor;
        private bool setLayout;

        /// <summary>
        /// Artificial Monitor layout
        /// </summary>
        public ArtificialMonitor[] ArtificialMonitors;

        /// <summary>
        /// Special singleton case which results in no setting of artificial monitors.
        /// This causes the protocol layer to just query the layout for the host monitor
        /// </summary>
        public static ArtificialMonitorLayout OneMonitor
        {
            get
            {
                var layout = new ArtificialMonitorLayout();
                ArtificialMonitor[] artificialMonitors = new ArtificialMonitor[1];

                // Covers the full unit square, from (0, 0) with width 1 and height 1, so the
                // layout rectangle is given in fractions, not pixels.
                RectangleF layoutRect = new RectangleF(0.0F, 0.0F, 1.0F, 1.0F);
                float dpi = 100.0F;

                artificialMonitors[0] = new ArtificialMonitor(layoutRect, dpi);

                layout.ArtificialMonitors = artificialMonitors;
                layout.primaryMonitor = 0;
                // setLayout is false, so SetLayout reports that this layout is not to be applied.
                layout.setLayout = false;

                return layout;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="artificialMonitors">Artificial monitors layout</param>
        /// <param name="primaryMonitor">Identifies the primary monitor</param>
        /// <param name="setLayout">Set layout</param>
        public ArtificialMonitorLayout(ArtificialMonitor[] artificialMonitors, int primaryMonitor, bool setLayout)
        {
            // The array reference is stored as given, not copied. Because this is a struct, copies
            // of it share the same monitor array.
            ArtificialMonitors = artificialMonitors;
            this.primaryMonitor = primaryMonitor;                     
            this.setLayout= setLayout;
        }             

        /// <summary> 
        /// Identifies the primary monitor.
        /// </summary>
        public int PrimaryMonitor { get { return this.primaryMonitor; } }

        /// <summary> 
        /// Returns the number of artificial monitors.
        /// </summary>
        public int ArtificialMonitorCount { get { return this.ArtificialMonitors.Length; } }

        /// <summary>
        /// Set layout
        /// </summary>
        public bool SetLayout { get { return this.setLayout; } }
    } // ArtificialMonitorLayout


} // namespace Obrotro.RedirectionManager.COM
