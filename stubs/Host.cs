// Stand-in for the game KSP's own running: the host plays the game's part for a plug-in. It reads
// a world from a SYSTEM text, loads scenes and the plug-in's [KSPAddon] classes as the game does,
// runs frames and passes on a user's input. Not KSP's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public sealed class GameHost
{
    public const float FrameSeconds = 0.02f;

    private readonly Assembly plugin;
    private readonly Dictionary<string, CelestialBody> bodies = new Dictionary<string, CelestialBody>(StringComparer.OrdinalIgnoreCase);
    private readonly List<UnityEngine.Event> pending = new List<UnityEngine.Event>();
    private Vector2 pointer = new Vector2(1900f, 1060f);

    /// <summary>
    /// Sets the game folder before the plug-in's types are touched (they read it once), reads the
    /// cfg files under GameData and the SYSTEM text, and creates the game's map view and camera.
    /// </summary>
    public GameHost(string root, string systemText, Assembly plugin)
    {
        this.plugin = plugin;
        Engine.Shutdown();
        KSPUtil.ApplicationRootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        GameDatabase.Load(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"));
        HighLogic.LoadedScene = GameScenes.LOADING;
        Time.unscaledTime = 0f;
        Time.realtimeSinceStartup = 0f;
        Time.deltaTime = FrameSeconds;
        InputLockManager.lockStack.Clear();
        UnityEngine.GUI.Reset();

        GameObject game = Kept(new GameObject("KSP"));
        FlightGlobals.fetch = game.AddComponent<FlightGlobals>();
        MapView.fetch = game.AddComponent<MapView>();
        MapView.MapCamera = Kept(new GameObject("PlanetariumCamera")).AddComponent<PlanetariumCamera>();
        FlightGlobals.Bodies = new List<CelestialBody>();
        FlightGlobals.ActiveVessel = null;
        ReadSystem(systemText);
    }

    private static GameObject Kept(GameObject gameObject)
    {
        UnityEngine.Object.DontDestroyOnLoad(gameObject);
        return gameObject;
    }

    public Vessel Vessel { get { return FlightGlobals.ActiveVessel; } }

    public CelestialBody Body(string name)
    {
        return bodies[name];
    }

    /// <summary>
    /// One body a line: NAME PARENT RADIUS GRAVPARAM SMA SOI ATMOSPHERE_DEPTH [words], or
    /// "vessel NAME BODY SITUATION ALTITUDE [target=BODY]". '#' starts a comment.
    /// </summary>
    private void ReadSystem(string text)
    {
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine;
            int comment = line.IndexOf('#');
            if (comment >= 0) line = line.Substring(0, comment);
            string[] parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "vessel") AddVessel(parts);
            else AddBody(parts);
        }
    }

    private static double Number(string text)
    {
        return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, string> Words(string[] parts, int from)
    {
        Dictionary<string, string> words = new Dictionary<string, string>();
        for (int i = from; i < parts.Length; i++)
        {
            int equals = parts[i].IndexOf('=');
            words[equals < 0 ? parts[i] : parts[i].Substring(0, equals)] = equals < 0 ? "" : parts[i].Substring(equals + 1);
        }
        return words;
    }

    private void AddBody(string[] parts)
    {
        Dictionary<string, string> words = Words(parts, 7);
        GameObject gameObject = Kept(new GameObject(parts[0]));
        CelestialBody body = gameObject.AddComponent<CelestialBody>();
        body.bodyName = parts[0];
        body.referenceBody = parts[1] == "-" ? null : bodies[parts[1]];
        body.Radius = Number(parts[2]);
        body.gravParameter = Number(parts[3]);
        body.GeeASL = body.gravParameter / (body.Radius * body.Radius) / 9.80665;
        body.atmosphereDepth = Number(parts[6]);
        body.atmosphere = body.atmosphereDepth > 0d;
        body.ocean = words.ContainsKey("ocean");
        body.isStar = body.referenceBody == null || words.ContainsKey("star");
        body.hasSolidSurface = !body.isStar && !words.ContainsKey("nosurface");
        body.rotationPeriod = words.ContainsKey("rot") ? Number(words["rot"]) : 0d;
        body.bodyDescription = words.ContainsKey("desc") ? words["desc"].Replace('_', ' ') : "";
        body.scaledBody = Kept(new GameObject(parts[0] + " scaled"));
        if (body.hasSolidSurface)
        {
            body.pqsController = gameObject.AddComponent<PQS>();
        }

        if (body.referenceBody != null)
        {
            double sma = Number(parts[4]);
            double angle = (words.ContainsKey("angle") ? Number(words["angle"]) : 0d) * Math.PI / 180d;
            double inclination = words.ContainsKey("inc") ? Number(words["inc"]) : 0d;
            double tilt = inclination * Math.PI / 180d;
            body.orbit = new Orbit
            {
                semiMajorAxis = sma,
                eccentricity = words.ContainsKey("ecc") ? Number(words["ecc"]) : 0d,
                inclination = inclination,
                period = 2d * Math.PI * Math.Sqrt(sma * sma * sma / body.referenceBody.gravParameter)
            };
            body.sphereOfInfluence = Number(parts[5]);
            body.position = body.referenceBody.position
                + new Vector3d(Math.Cos(angle), Math.Sin(angle) * Math.Sin(tilt), Math.Sin(angle) * Math.Cos(tilt)) * sma;
        }
        else
        {
            body.sphereOfInfluence = Number(parts[5]) > 0d ? Number(parts[5]) : double.PositiveInfinity;
        }

        body.MapObject = Kept(new GameObject(body.bodyName)).AddComponent<MapObject>();
        body.MapObject.position = body.position;
        bodies[body.bodyName] = body;
        FlightGlobals.Bodies.Add(body);
    }

    private void AddVessel(string[] parts)
    {
        Dictionary<string, string> words = Words(parts, 5);
        Vessel vessel = Kept(new GameObject(parts[1])).AddComponent<Vessel>();
        vessel.vesselName = parts[1];
        vessel.mainBody = bodies[parts[2]];
        vessel.situation = (Vessel.Situations)Enum.Parse(typeof(Vessel.Situations), parts[3]);
        vessel.worldPosition = vessel.mainBody.position + new Vector3d(1d, 0d, 0d) * (vessel.mainBody.Radius + Number(parts[4]));
        vessel.targetObject = words.ContainsKey("target") ? bodies[words["target"]] : null;
        vessel.mapObject = Kept(new GameObject(vessel.vesselName)).AddComponent<MapObject>();
        vessel.mapObject.position = vessel.worldPosition;
        FlightGlobals.ActiveVessel = vessel;
    }

    /// <summary>
    /// Destroys what the last scene did not keep, then, for FLIGHT, creates a GameObject for each
    /// [KSPAddon(Startup.Flight)] class of the plug-in. Map view starts off, as in flight.
    /// </summary>
    public void LoadScene(GameScenes scene)
    {
        Engine.UnloadScene();
        HighLogic.LoadedScene = scene;
        FlightGlobals.ready = scene == GameScenes.FLIGHT;
        MapView.MapIsEnabled = false;
        if (scene != GameScenes.FLIGHT)
        {
            return;
        }
        if (Vessel != null)
        {
            MapView.MapCamera.SetTarget(Vessel.mapObject);
        }
        foreach (Type type in plugin.GetTypes())
        {
            KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
            if (addon != null && addon.startup == KSPAddon.Startup.Flight && typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                GameObject gameObject = new GameObject(type.Name);
                typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(gameObject, null);
            }
        }
    }

    /// <summary>
    /// Advances time by one fixed step, runs Update and LateUpdate, then OnGUI for Layout, each
    /// input event of the frame, and Repaint.
    /// </summary>
    public void Frame()
    {
        Time.unscaledTime += FrameSeconds;
        Time.realtimeSinceStartup += FrameSeconds;
        Input.mousePosition = new Vector3(pointer.x, UnityEngine.Screen.height - pointer.y, 0f);
        Engine.Update();

        List<UnityEngine.Event> events = new List<UnityEngine.Event> { NewEvent(EventType.Layout) };
        events.AddRange(pending);
        events.Add(NewEvent(EventType.Repaint));
        pending.Clear();
        foreach (UnityEngine.Event current in events)
        {
            UnityEngine.GUI.BeginEvent(current);
            Engine.OnGUI();
        }
        UnityEngine.Event.current = null;
        Input.KeysDown.Clear();
        Input.ScrollWheel = 0f;
    }

    public void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += FrameSeconds)
        {
            Frame();
        }
    }

    private UnityEngine.Event NewEvent(EventType type)
    {
        UnityEngine.Event current = new UnityEngine.Event { type = type, screenPosition = pointer };
        current.rawType = type;
        return current;
    }

    /// <summary>The game's map key: map view on or off.</summary>
    public void ToggleMap()
    {
        MapView.MapIsEnabled = !MapView.MapIsEnabled;
        Frame();
    }

    /// <summary>A key down for one frame; a letter also types its character.</summary>
    public void Key(KeyCode key)
    {
        Input.KeysDown.Add(key);
        UnityEngine.Event down = NewEvent(EventType.KeyDown);
        down.keyCode = key;
        if (key >= KeyCode.A && key <= KeyCode.Z)
        {
            down.character = (char)('a' + (key - KeyCode.A));
        }
        pending.Add(down);
        Frame();
    }

    /// <summary>Types each character in its own frame, to the focused text field.</summary>
    public void Type(string text)
    {
        foreach (char character in text)
        {
            KeyCode key;
            if (Enum.TryParse(character.ToString(), true, out key) && key >= KeyCode.A && key <= KeyCode.Z)
            {
                Input.KeysDown.Add(key);
            }
            UnityEngine.Event down = NewEvent(EventType.KeyDown);
            down.character = character;
            pending.Add(down);
            Frame();
        }
    }

    /// <summary>The pointer moves to a screen point (pixels from the top left).</summary>
    public void Move(float x, float y)
    {
        Vector2 from = pointer;
        pointer = new Vector2(x, y);
        UnityEngine.Event move = NewEvent(Input.Buttons[0] ? EventType.MouseDrag : EventType.MouseMove);
        move.delta = pointer - from;
        pending.Add(move);
        Frame();
    }

    /// <summary>MouseDown, then MouseUp on the next frame, at a screen point.</summary>
    public void Click(float x, float y)
    {
        pointer = new Vector2(x, y);
        Press();
        Release();
    }

    private void Press()
    {
        Input.Buttons[0] = true;
        pending.Add(NewEvent(EventType.MouseDown));
        Frame();
    }

    private void Release()
    {
        Input.Buttons[0] = false;
        pending.Add(NewEvent(EventType.MouseUp));
        Frame();
    }

    /// <summary>Presses at a point, moves by dx,dy over a few frames, releases.</summary>
    public void Drag(float x, float y, float dx, float dy)
    {
        pointer = new Vector2(x, y);
        Press();
        const int steps = 5;
        for (int i = 1; i <= steps; i++)
        {
            Move(x + dx * i / steps, y + dy * i / steps);
        }
        Release();
    }

    /// <summary>Wheel notches at the pointer; positive turns the wheel forward (up).</summary>
    public void Wheel(int notches)
    {
        Input.ScrollWheel = 0.1f * notches;
        UnityEngine.Event wheel = NewEvent(EventType.ScrollWheel);
        wheel.delta = new Vector2(0f, -3f * notches);
        pending.Add(wheel);
        Frame();
    }

    /// <summary>What the last frame drew.</summary>
    public IList<Drawn> Screen { get { return UnityEngine.GUI.Screen; } }

    /// <summary>The n-th (from 1) thing drawn whose text or texture name is text, or null.</summary>
    public Drawn Find(string text, int n = 1)
    {
        return Screen.Where(d => d.Text == text).Skip(n - 1).FirstOrDefault();
    }

    /// <summary>Clicks the centre of the n-th thing drawn with that text.</summary>
    public void Click(string text, int n = 1)
    {
        Drawn target = Find(text, n);
        if (target == null)
        {
            throw new InvalidOperationException("Nothing drawn with text '" + text + "' (#" + n + ")");
        }
        Click(target.Rect.center.x, target.Rect.center.y);
    }

    public string Clipboard { get { return UnityEngine.GUI.Clipboard; } }

    /// <summary>Destroys every object: the end of the run.</summary>
    public void Quit()
    {
        Engine.Shutdown();
    }
}
