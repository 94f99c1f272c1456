/*
 * Widens the inherited danger rectangle from one cell to four.
 */
namespace TheZoneAnomalies
{
    // Vortex anomalies get a wider danger area around their footprint.
    public class Building_VortexAnomalyHazard : Building_AnomalyHazard
    {
        protected override int DangerRadius => 4;
    }
}
