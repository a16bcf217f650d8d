// Stand-in for the game KSP: the map view and its camera, written from how PlanetFocus calls
// them. Not KSP's code: the camera orbits its target's pivot at Distance, turned by heading
// (camHdg) and pitch (camPitch) in radians, and places itself there each frame.
using UnityEngine;

public class MapView : MonoBehaviour
{
    public static MapView fetch { get; set; }
    public static PlanetariumCamera MapCamera { get; set; }
    public static bool MapIsEnabled { get; set; }

    private float camHdg;
    private float camPitch;
}

public class PlanetariumCamera : MonoBehaviour
{
    // Map view units: the world shrunk by this factor, as the game's scaled space.
    public const double ScaleFactor = 6000d;

    public MapObject target;
    public float minDistance = 3f;
    public float maxDistance = 150000f;
    public float zoomScaleFactor = 1.2f;
    public float startDistance = 30f;
    private float distance = 30f;
    private float camHdg;
    private float camPitch;
    private Quaternion endRot = Quaternion.identity;
    private Quaternion testRot = Quaternion.identity;
    private Transform pivot;

    public float Distance { get { return distance; } }

    private void Awake()
    {
        pivot = new GameObject("PlanetariumCamera pivot").transform;
        pivot.parent = transform;
    }

    public Transform GetPivot() { return pivot; }

    public void SetTarget(MapObject mapObject)
    {
        if (mapObject == null)
        {
            return;
        }
        target = mapObject;
        Place();
    }

    public void SetDistance(float value)
    {
        distance = Mathf.Clamp(value, minDistance, maxDistance);
        Place();
    }

    private void LateUpdate()
    {
        Place();
    }

    private void Place()
    {
        distance = Mathf.Clamp(distance, minDistance, maxDistance);
        if (target != null)
        {
            pivot.position = (Vector3)(target.position / ScaleFactor);
        }
        pivot.rotation = Quaternion.Euler(camPitch * Mathf.Rad2Deg, camHdg * Mathf.Rad2Deg, 0f);
        transform.position = pivot.position + pivot.rotation * Vector3.back * distance;
        transform.rotation = pivot.rotation;
    }
}
