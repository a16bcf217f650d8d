// Stand-in for the game KSP: the map view's UI namespaces that PlanetFocus names. Not KSP's code.
namespace KSP.UI.Screens
{
    /// <summary>Placeholder so the namespace PlanetFocus imports exists.</summary>
    internal static class ScreensNamespace
    {
    }
}

namespace KSP.UI.Screens.Mapview
{
    /// <summary>A body or vessel marker on the map; PlanetFocus only looks it up by type name.</summary>
    public class MapNode : UnityEngine.MonoBehaviour
    {
    }
}
