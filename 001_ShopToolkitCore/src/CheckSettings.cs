using System.Collections.Generic;

namespace ShopToolkit.Core
{
    /// <summary>Checker thresholds.</summary>
    public sealed class CheckSettings
    {
        /// <summary>
        /// Only the fields below whose use is shown are bound: MaxChecksShown caps the CHECK
        /// findings left at that level, and MinProgramsUnusual gates the learned feed-mode habit.
        /// </summary>
        public int MinProgramsNeverSeen = 20;
        public int MinProgramsUnusual = 5;
        public double UnusualGap = 0.2;
        public int MaxChecksShown = 3;
        public int MinFollowsForOrder = 20;
        public double OrderSurpriseBits = 4.0;

        /// <summary>Rule names switched off: their findings are dropped from the result.</summary>
        public HashSet<string> Shelved = new HashSet<string>();
    }
}
