/*
 * Entry point for the flight scene. It keeps one instance alive across scene loads, loads the
 * configuration at Start, and attaches a fresh PlanetWindow to its own GameObject after removing
 * any existing one.
 */
using UnityEngine;

namespace PlanetFocus
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class PlanetFocus : MonoBehaviour
    {
        private static PlanetFocus instance;
        private PlanetWindow window;

        private void Awake()
        {
            // The add-on is created each time a flight scene loads, but DontDestroyOnLoad keeps
            // the first one alive, so later copies destroy themselves here.
            if (instance != null)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            Debug.Log("[PlanetFocus] Démarrage");

            Config.Load();

            PlanetWindow existing =
                FindObjectOfType<PlanetWindow>();

            if (existing != null)
            {
                // Destroys only the PlanetWindow component, not the GameObject that carries it, so
                // a single window remains.
                Destroy(existing);
            }

            window = gameObject.AddComponent<PlanetWindow>();

            Debug.Log("[PlanetFocus] Fenêtre créée");
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
