// Stand-in for the game KSP: its global types that PlanetFocus calls (scenes, settings, input
// locks, addons, Vector3d), written from those callers. Not KSP's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GameScenes
{
    LOADING,
    MAINMENU,
    SPACECENTER,
    EDITOR,
    FLIGHT,
    TRACKSTATION
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        MainMenu,
        SpaceCentre,
        Flight,
        TrackingStation
    }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class HighLogic
{
    public static GameScenes LoadedScene { get; set; } = GameScenes.LOADING;
}

public static class KSPUtil
{
    /// <summary>The game folder, with a trailing separator.</summary>
    public static string ApplicationRootPath { get; set; } = "";
}

public static class GameSettings
{
    /// <summary>
    /// These are fixed here at scaling on and scale 1, while the game reads them from its settings.
    /// </summary>
    public static bool UIELEMENTSCALINGENABLED = true;
    public static float UI_SCALE = 1f;
}

[Flags]
public enum ControlTypes : ulong
{
    /// <summary>
    /// Only None is defined here, while the game's ControlTypes has many lock flags; a lock in this
    /// stub stores a value but blocks nothing.
    /// </summary>
    None = 0
}

public static class InputLockManager
{
    /// <summary>The locks held, by id.</summary>
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes locks, string lockID)
    {
        lockStack[lockID] = locks;
        return locks;
    }

    public static void RemoveControlLock(string lockID)
    {
        lockStack.Remove(lockID);
    }
}

public interface ITargetable
{
}

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d zero { get { return new Vector3d(0d, 0d, 0d); } }
    public double magnitude { get { return Math.Sqrt(sqrMagnitude); } }
    public double sqrMagnitude { get { return x * x + y * y + z * z; } }
    public Vector3d normalized { get { double m = magnitude; return m > 1e-15 ? this / m : zero; } }

    public void Normalize() { this = normalized; }
    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public override string ToString() { return ToString("R"); }
    public string ToString(string format) { return "[" + x.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + ", " + y.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + ", " + z.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + "]"; }
}
