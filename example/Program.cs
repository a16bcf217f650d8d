// The game's part for PlanetFocus, through the stand-in host in stubs/: loads FLIGHT, runs a few
// frames, then each ACTION followed by one frame, and prints what the screen and the game show.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- ROOT SYSTEM [ACTION...]");
            return 2;
        }

        // The host looks for [KSPAddon] classes only in the assembly that holds the PlanetFocus
        // type, so that type picks the plug-in under test.
        GameHost host = new GameHost(args[0], File.ReadAllText(args[1]), typeof(PlanetFocus.PlanetFocus).Assembly);
        host.LoadScene(GameScenes.FLIGHT);
        // Frames steps 0.02 s at a time while its counter is under 0.1, so about five frames run
        // before the first action.
        host.Frames(0.1f);
        foreach (string action in args.Skip(2))
        {
            Run(host, action);
            // Each action already runs its own frames; this extra frame lets what the action
            // changed be drawn before the next action looks for controls.
            host.Frame();
        }

        Show(host);
        if (host.Clipboard.Length > 0)
        {
            Console.WriteLine("clipboard:");
            Console.WriteLine(host.Clipboard);
        }
        PlanetariumCamera camera = MapView.MapCamera;
        // Invariant culture keeps the decimal mark a point; with "0.###" a distance of 30 prints
        // as "30" and 12.3456 as "12.346".
        Console.WriteLine("camera: target=" + (camera.target != null ? camera.target.name : "None") + " distance=" + camera.Distance.ToString("0.###", CultureInfo.InvariantCulture));
        Vessel vessel = FlightGlobals.ActiveVessel;
        // targetObject is an ITargetable, so only a target that is a UnityEngine.Object has a name
        // to print; any other target, or null, shows None.
        Console.WriteLine("vessel target: " + (vessel != null && vessel.targetObject is UnityEngine.Object ? ((UnityEngine.Object)vessel.targetObject).name : "None"));
        // The lock ids still held at the end, joined with commas; the list is empty when every
        // lock that was set has been removed.
        Console.WriteLine("input locks: " + string.Join(", ", InputLockManager.lockStack.Keys));
        host.Quit();
        return 0;
    }

    private static void Run(GameHost host, string action)
    {
        // Splits at the first colon only: "click:A:B" gives verb click and value "A:B"; with no
        // colon the value is empty.
        int colon = action.IndexOf(':');
        string verb = colon < 0 ? action : action.Substring(0, colon);
        string value = colon < 0 ? "" : action.Substring(colon + 1);
        switch (verb)
        {
            case "map":
                host.ToggleMap();
                break;
            case "key":
                // Case-insensitive, so "key:m" presses KeyCode.M; an unknown key name throws.
                host.Key((KeyCode)Enum.Parse(typeof(KeyCode), value, true));
                break;
            case "wait":
                host.Frames(float.Parse(value, CultureInfo.InvariantCulture));
                break;
            case "scene":
                host.LoadScene((GameScenes)Enum.Parse(typeof(GameScenes), value, true));
                break;
            case "click":
                // A trailing #number picks the n-th match: "click:Kerbin#2" clicks the second
                // thing drawn as Kerbin. A non-numeric tail stays part of the text, and a value
                // whose only '#' is its first character is clicked as written.
                int hash = value.LastIndexOf('#');
                int n;
                if (hash > 0 && int.TryParse(value.Substring(hash + 1), out n))
                    host.Click(value.Substring(0, hash), n);
                else
                    host.Click(value);
                break;
            case "type":
                host.Type(value);
                break;
            case "wheel":
                host.Wheel(int.Parse(value, CultureInfo.InvariantCulture));
                break;
            case "move":
                string[] point = value.Split(',');
                // Pixels from the top left, x before y, as in "move:100,200".
                host.Move(float.Parse(point[0], CultureInfo.InvariantCulture), float.Parse(point[1], CultureInfo.InvariantCulture));
                break;
            case "drag":
                // The last colon separates the text from the offsets, so the text may hold colons:
                // "drag:A:B:40,-10" drags the control drawn as "A:B" 40 right and 10 up. A value
                // with no colon makes Substring throw.
                int last = value.LastIndexOf(':');
                string[] by = value.Substring(last + 1).Split(',');
                Drawn target = host.Find(value.Substring(0, last));
                if (target == null)
                    throw new InvalidOperationException("Nothing drawn with text '" + value.Substring(0, last) + "'");
                // The drag starts at the centre of the control's on-screen rect, and the host
                // spreads the offsets over its move steps.
                host.Drag(target.Rect.center.x, target.Rect.center.y, float.Parse(by[0], CultureInfo.InvariantCulture), float.Parse(by[1], CultureInfo.InvariantCulture));
                break;
            case "show":
                // Prints the screen mid-run, as the last Repaint left it.
                Show(host);
                break;
            default:
                // An unknown verb throws, which ends the whole run.
                throw new ArgumentException("Unknown action: " + action);
        }
    }

    private static void Show(GameHost host)
    {
        Console.WriteLine("screen:");
        foreach (Drawn drawn in host.Screen)
        {
            // Each line holds the kind, the rect as whole-number x,y,width,height, and then the
            // text.
            Console.WriteLine("  " + drawn);
        }
    }
}
