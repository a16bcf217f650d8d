// Stand-in for the game KSP: celestial bodies, orbits, vessels and the flight state that
// PlanetFocus reads, written from its callers. Not KSP's code: the host fills them from a SYSTEM
// text.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Orbit
{
    public double semiMajorAxis;
    public double eccentricity;
    public double inclination;
    public double period;
}

public class CelestialBody : MonoBehaviour, ITargetable
{
    public string bodyName = "";
    public string bodyDescription = "";
    public double Radius;
    public double gravParameter;
    public double GeeASL;
    public bool atmosphere;
    public double atmosphereDepth;
    public bool ocean;
    public bool isStar;
    public bool hasSolidSurface;
    public double sphereOfInfluence;
    public double rotationPeriod;
    public Orbit orbit;
    public CelestialBody referenceBody;
    public GameObject scaledBody;
    public PQS pqsController;
    public MapObject MapObject;
    public Vector3d position;
}

/// <summary>The terrain system of a body with a surface; only its presence is read.</summary>
public class PQS : MonoBehaviour
{
}

public class MapObject : MonoBehaviour
{
    /// <summary>Where the object stands in the world.</summary>
    public Vector3d position;
}

public class Vessel : MonoBehaviour, ITargetable
{
    public enum Situations
    {
        LANDED,
        SPLASHED,
        PRELAUNCH,
        FLYING,
        SUB_ORBITAL,
        ORBITING,
        ESCAPING,
        DOCKED
    }

    public string vesselName = "";
    public Guid id = Guid.NewGuid();
    public Situations situation;
    public CelestialBody mainBody;
    public ITargetable targetObject;
    public MapObject mapObject;
    public Vector3d worldPosition;

    public Vector3d GetWorldPos3D() { return worldPosition; }
}

public class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch { get; set; }
    public static List<CelestialBody> Bodies { get; set; } = new List<CelestialBody>();
    public static Vessel ActiveVessel { get; set; }
    public static bool ready { get; set; }

    public void SetVesselTarget(ITargetable target, bool overrideInputLock)
    {
        if (ActiveVessel != null)
        {
            ActiveVessel.targetObject = target;
        }
    }
}
