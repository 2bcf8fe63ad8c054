using System.Collections.Generic;

namespace ShopToolkit.Core
{
    /// <summary>One row of a tool plan: every detail needed to say what goes in the pocket.</summary>
    public sealed class PlannedTool
    {
        /// <summary>
        /// Number, Offset and Station default to 0 until set.
        /// </summary>
        public int Number, Offset, Station;
        public bool LeftHand;
        public string Kind = "";            // point | groove | thread | drill | mill | tap
        public string TCode = "";
        public string Turret = "upper", Spindle = "main";
        public string Operation = "";
        public string Holder = "", Insert = "", Grade = "";
        /// <summary>
        /// Means holder height for point tools but cutter diameter for drills and mills, so its
        /// meaning also depends on Kind.
        /// </summary>
        public double Shank;                // holder height, or the drill / mill diameter
        public double IC;                   // point-tool insert size
        public double Thickness;            // point-tool insert thickness
        /// <summary>
        /// Holds the corner radius for point tools but the pitch for thread tools; read it
        /// according to Kind.
        /// </summary>
        public double Radius;               // corner radius, or thread pitch
        public double HolderLength = 4.5;   // point-tool only
        public char HolderShape = 'L', Shape = 'C';
        public double Relief;
        public double Width;                // groove / cut-off width
        public double CutLength;            // how far the tool reaches, shank end to tip
        /// <summary>
        /// 118 is the default drill point angle in degrees.
        /// </summary>
        public double TipAngle = 118;       // drill
        public double Diameter;             // drill / mill
        public int Flutes = 2;              // drill / mill
        public bool Metric;
        public string MillType = "flat";    // mill: flat or ball
        public double FluteLength;          // mill: the usable cutting length
        public double OverallLength;        // mill: overall length
        public double ShankDiameter;        // mill: 0 for a straight shank
        /// <summary>
        /// Read-only reference, but the list contents can still be added to, which is how gaps in a
        /// row are recorded.
        /// </summary>
        public readonly List<string> Missing = new List<string>();
    }
}
