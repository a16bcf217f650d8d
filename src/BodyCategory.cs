/*
 * Lists the kinds of body; Unknown is zero and so the default value.
 */
namespace PlanetFocus
{
    public enum BodyCategory
    {
        Unknown,
        Star,
        RockyPlanet,
        OceanPlanet,
        GasGiant,
        Moon,
        OceanMoon
    }
}
