/*
 * Points the map camera at a celestial body or at the active vessel and logs each request. A call
 * does nothing when the target is missing, and only logs when there is no map camera.
 */
using UnityEngine;

namespace PlanetFocus
{
    public static class CameraController
    {
        public static void Focus(CelestialBody body)
        {
            if (body == null)
                return;

            Debug.Log(
                "[PlanetFocus] Focus : "
                + body.bodyName
            );

            if (MapView.MapCamera != null)
            {
                // SetTarget receives the body's map object, so the camera follows that body's map
                // representation.
                MapView.MapCamera.SetTarget(
                    body.MapObject
                );
            }
        }

        public static void FocusVessel()
        {
            if (FlightGlobals.ActiveVessel == null)
                return;

            Debug.Log(
                "[PlanetFocus] Focus vaisseau"
            );

            if (MapView.MapCamera != null)
            {
                MapView.MapCamera.SetTarget(
                    FlightGlobals.ActiveVessel.mapObject
                );
            }
        }
    }
}
