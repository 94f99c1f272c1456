/*
 * Pairs an anomaly def name with the item count range used for its clusters instead of the
 * default.
 */
using Verse;

namespace TheZoneAnomalies
{
    public class AnomalyCountOverride
    {
        public string defName = "";
        public IntRange count = new IntRange(8, 12);
    }
}
