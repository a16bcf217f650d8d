/*
 * Holds the mod's shared IMGUI look as static textures, GUIStyles and colors that drawing code
 * reads directly. Initialize runs once: it loads the fixed icons and body icons from the UI
 * texture folder, then passes the configured theme name to ApplyTheme. ApplyTheme can run again
 * later. Each run normalizes the name, destroys the 1x1 textures made by the previous run, and
 * loads each theme image, using a flat-color 1x1 texture for any that is missing. It then rebuilds
 * every style in a fixed order, because later styles are copies of earlier ones. The Build*Status
 * methods turn the loaded state into text for log lines.
 */
using UnityEngine;

namespace PlanetFocus
{
    /// <summary>
    /// Every member is static, so all windows share one set of styles. ApplyTheme assigns new
    /// GUIStyle objects to the fields. Code that kept an older GUIStyle reference keeps the old
    /// look, and its 1x1 backgrounds are destroyed by the next ApplyTheme.
    /// </summary>
    public static class PlanetFocusTheme
    {
        /// <summary>
        /// GameDatabase texture URLs under this prefix carry no file extension. For example, the
        /// search icon is read from "PlanetFocus/Textures/UI/search_18". LoadThemeOptionalTexture
        /// also falls back to this folder.
        /// </summary>
        private const string TexturePath = "PlanetFocus/Textures/UI/";

        /// <summary>
        /// Initialize sets this just before its ApplyTheme call. Once it is true, Initialize
        /// returns at once, so any later theme change has to go through ApplyTheme directly.
        /// </summary>
        private static bool initialized = false;

        // The fallback textures of the last ApplyTheme, destroyed when the next one replaces them.
        private static readonly System.Collections.Generic.List<Texture2D> fallbackTextures = new System.Collections.Generic.List<Texture2D>();

        /// <summary>
        /// ApplyTheme never reassigns RaccoonTexture, RaccoonHoverTexture, SearchTexture,
        /// ClearSearchTexture, CloseIconTexture or SettingsTexture. These keep the base-folder
        /// images from Initialize whatever the theme, and each is null when its file is missing.
        /// </summary>
        public static Texture2D RaccoonTexture;
        public static Texture2D RaccoonHoverTexture;
        public static Texture2D SearchTexture;
        public static Texture2D ClearSearchTexture;
        public static Texture2D CloseIconTexture;
        public static Texture2D FavoriteOffTexture;
        public static Texture2D FavoriteOnTexture;
        public static Texture2D VesselTexture;
        public static Texture2D FocusTexture;
        public static Texture2D FocusInactiveTexture;
        public static Texture2D SettingsTexture;

        /// <summary>
        /// LoadBodyIcons fills these from the base folder first. Every ApplyTheme then reassigns
        /// each one to the theme's image of the same name or, when the theme has none, the base
        /// image again. Any of them can be null.
        /// </summary>
        public static Texture2D StarIcon;
        public static Texture2D RockyPlanetIcon;
        public static Texture2D OceanPlanetIcon;
        public static Texture2D GasGiantIcon;
        public static Texture2D MoonIcon;
        public static Texture2D OceanMoonIcon;
        public static Texture2D UnknownIcon;
        public static Texture2D WormholeIcon;
        public static Texture2D BlackHoleIcon;
        public static Texture2D TechnicalBodyIcon;

        /// <summary>
        /// Each of these is a new object built on every ApplyTheme, and all of them are null until
        /// the first ApplyTheme has run.
        /// </summary>
        public static GUIStyle Window;
        public static GUIStyle TitleBar;
        public static GUIStyle Title;
        public static GUIStyle CloseButton;
        public static GUIStyle BodyButton;
        public static GUIStyle SelectedBodyButton;
        public static GUIStyle TechnicalBodyButton;
        public static GUIStyle BodyNameButton;
        public static GUIStyle SelectedBodyNameButton;
        public static GUIStyle VesselButton;
        public static GUIStyle ListPanel;
        public static GUIStyle Footer;
        public static GUIStyle LegendLabel;

        /// <summary>
        /// CreateExplorerPalette sets these from the theme's accent color. They are also rebuilt on
        /// every ApplyTheme.
        /// </summary>
        public static GUIStyle ExplorerWindow;
        public static GUIStyle ExplorerCanvas;
        public static GUIStyle ExplorerTitle;
        public static GUIStyle ExplorerText;
        public static GUIStyle ExplorerButton;
        public static GUIStyle ExplorerToggleOn;
        public static GUIStyle ExplorerMutedText;
        /// <summary>
        /// The orbit colors always end with alphas of 0.20 (rear) and 0.62 (front), whatever the
        /// theme. ExplorerMutedColor holds the same color that ExplorerMutedText uses for its text.
        /// </summary>
        public static Color ExplorerOrbitRearColor;
        public static Color ExplorerOrbitFrontColor;
        public static Color ExplorerAccentColor;
        public static Color ExplorerBorderColor;
        public static Color ExplorerMutedColor;

        /// <summary>
        /// These are the canonical theme keys, and each is also a folder name under
        /// PlanetFocus/Themes. NormalizeThemeName maps any input onto one of them. A key listed
        /// here but missing from GetThemeDisplayName or CreateExplorerPalette gets the
        /// MissionControl display name and palette.
        /// </summary>
        public static readonly string[] AvailableThemes = new string[]
        {
            "MissionControl",
            "KSPClassic",
            "DeepSpace",
            "KerbalGreen",
            "Duna",
            "Monochrome"
        };

        /// <summary>
        /// The name is normalized first, so casing doesn't matter: "kerbalgreen" gives "KERBAL
        /// GREEN". Null, empty or unknown names end as "MISSION CONTROL".
        /// </summary>
        public static string GetThemeDisplayName(string themeName)
        {
            string normalized = NormalizeThemeName(themeName);

            if (normalized == "KSPClassic")
                return "KSP CLASSIC";

            if (normalized == "DeepSpace")
                return "DEEP SPACE";

            if (normalized == "KerbalGreen")
                return "KERBAL GREEN";

            if (normalized == "Duna")
                return "DUNA";

            if (normalized == "Monochrome")
                return "MONOCHROME";

            return "MISSION CONTROL";
        }

        /// <summary>
        /// Returns the canonical spelling from AvailableThemes on an ordinal, case-insensitive
        /// match, so "deepspace" becomes "DeepSpace". Null, empty or unmatched input such as
        /// "Kerbin" becomes "MissionControl", so callers never get a name outside the list.
        /// </summary>
        private static string NormalizeThemeName(string themeName)
        {
            if (string.IsNullOrEmpty(themeName))
                return "MissionControl";

            for (int i = 0; i < AvailableThemes.Length; i++)
            {
                if (string.Equals(AvailableThemes[i], themeName, System.StringComparison.OrdinalIgnoreCase))
                    return AvailableThemes[i];
            }

            return "MissionControl";
        }

        /// <summary>
        /// Returns a comma-separated list, with ".png" appended, of whichever of the nineteen
        /// checked fields are null, or "None" when all are loaded. For example, if only
        /// SearchTexture and MoonIcon are missing, the result is "search_18.png,body_moon_18.png".
        /// </summary>
        public static string BuildMissingTextureStatus()
        {
            string result = "";

            AddMissingTexture(ref result, RaccoonTexture, "raccoon_48");
            AddMissingTexture(ref result, SearchTexture, "search_18");
            AddMissingTexture(ref result, ClearSearchTexture, "clear_search_18");
            AddMissingTexture(ref result, CloseIconTexture, "close_18");
            AddMissingTexture(ref result, FavoriteOffTexture, "favorite_off_18");
            AddMissingTexture(ref result, FavoriteOnTexture, "favorite_on_18");
            AddMissingTexture(ref result, VesselTexture, "vessel_18");
            AddMissingTexture(ref result, FocusTexture, "focus_18");
            AddMissingTexture(ref result, SettingsTexture, "settings_18");
            AddMissingTexture(ref result, StarIcon, "body_star_18");
            AddMissingTexture(ref result, RockyPlanetIcon, "body_rocky_18");
            AddMissingTexture(ref result, OceanPlanetIcon, "body_ocean_planet_18");
            AddMissingTexture(ref result, GasGiantIcon, "body_gas_giant_18");
            AddMissingTexture(ref result, MoonIcon, "body_moon_18");
            AddMissingTexture(ref result, OceanMoonIcon, "body_ocean_moon_18");
            AddMissingTexture(ref result, UnknownIcon, "body_unknown_18");
            AddMissingTexture(ref result, WormholeIcon, "body_wormhole_18");
            AddMissingTexture(ref result, BlackHoleIcon, "body_black_hole_18");
            AddMissingTexture(ref result, TechnicalBodyIcon, "body_technical_18");

            return string.IsNullOrEmpty(result) ? "None" : result;
        }

        /// <summary>
        /// The string is passed by ref so the caller's value grows in place. A comma is added only
        /// when text is already there, so the list never starts with a separator.
        /// </summary>
        private static void AddMissingTexture(ref string result, Texture2D texture, string textureName)
        {
            if (texture != null)
                return;

            if (!string.IsNullOrEmpty(result))
                result += ",";

            result += textureName + ".png";
        }

        /// <summary>
        /// Each field appears as True or False through bool's ToString, for example "Raccoon=True |
        /// Search=False | ...". The values reflect the fields as they stand after the latest
        /// ApplyTheme, which may have swapped the themed icons.
        /// </summary>
        public static string BuildTextureStatus()
        {
            return
                "Raccoon=" + (RaccoonTexture != null) +
                " | Search=" + (SearchTexture != null) +
                " | ClearSearch=" + (ClearSearchTexture != null) +
                " | Close=" + (CloseIconTexture != null) +
                " | FavoriteOff=" + (FavoriteOffTexture != null) +
                " | FavoriteOn=" + (FavoriteOnTexture != null) +
                " | Vessel=" + (VesselTexture != null) +
                " | Focus=" + (FocusTexture != null) +
                " | Settings=" + (SettingsTexture != null) +
                " | Star=" + (StarIcon != null) +
                " | Rocky=" + (RockyPlanetIcon != null) +
                " | OceanPlanet=" + (OceanPlanetIcon != null) +
                " | GasGiant=" + (GasGiantIcon != null) +
                " | Moon=" + (MoonIcon != null) +
                " | OceanMoon=" + (OceanMoonIcon != null) +
                " | Technical=" + (TechnicalBodyIcon != null) +
                " | Unknown=" + (UnknownIcon != null);
        }

        /// <summary>
        /// Only the first call does any work. The fixed textures and body icons load from the UI
        /// folder before the flag is set, and ApplyTheme runs last. The styles copy GUI.skin, so
        /// this has to run where Unity allows GUI calls, which is during OnGUI.
        /// </summary>
        public static void Initialize()
        {
            if (initialized)
                return;

            // For each of these images that is missing, LoadTexture logs a warning and adds a 1x1
            // texture to fallbackTextures. The ApplyTheme call further down destroys every texture
            // in that list.
            LoadTexture("window_bg", new Color(0.05f, 0.06f, 0.07f, 0.98f));
            LoadTexture("titlebar_bg", new Color(0.08f, 0.09f, 0.11f, 1f));
            LoadTexture("panel_bg", new Color(0.04f, 0.05f, 0.06f, 1f));

            LoadTexture("body_normal", new Color(0.11f, 0.12f, 0.14f, 1f));
            LoadTexture("body_hover", new Color(0.17f, 0.20f, 0.24f, 1f));
            LoadTexture("body_active", new Color(0.08f, 0.15f, 0.22f, 1f));
            LoadTexture("body_selected", new Color(0.06f, 0.27f, 0.46f, 1f));

            LoadTexture("vessel_normal", new Color(0.15f, 0.19f, 0.24f, 1f));
            LoadTexture("vessel_hover", new Color(0.22f, 0.28f, 0.35f, 1f));
            LoadTexture("vessel_active", new Color(0.08f, 0.25f, 0.39f, 1f));

            LoadTexture("close_normal", new Color(0.15f, 0.17f, 0.20f, 1f));
            LoadTexture("close_hover", new Color(0.40f, 0.18f, 0.18f, 1f));
            LoadTexture("close_active", new Color(0.55f, 0.12f, 0.12f, 1f));

            // The false argument asks GameDatabase for the texture as a normal color map rather
            // than a normal map.
            RaccoonTexture = GameDatabase.Instance.GetTexture(
                TexturePath + "raccoon_48",
                false);

            if (RaccoonTexture == null)
                Debug.LogWarning("[PlanetFocus] Texture absente : raccoon_48.png");

            // Unlike the texture above, no warning is logged here, so a missing hover image just
            // leaves the field null.
            RaccoonHoverTexture = GameDatabase.Instance.GetTexture(
                TexturePath + "raccoon_hover_48",
                false);

            SearchTexture = LoadOptionalTexture("search_18");
            ClearSearchTexture = LoadOptionalTexture("clear_search_18");
            CloseIconTexture = LoadOptionalTexture("close_18");
            FavoriteOffTexture = LoadOptionalTexture("favorite_off_18");
            FavoriteOnTexture = LoadOptionalTexture("favorite_on_18");
            VesselTexture = LoadOptionalTexture("vessel_18");
            FocusTexture = LoadOptionalTexture("focus_18");
            FocusInactiveTexture = LoadOptionalTexture("focus_inactive_18");
            SettingsTexture = LoadOptionalTexture("settings_18");

            // The ten body icons load after the fixed icons, each one warning on its own if
            // missing.
            LoadBodyIcons();

            initialized = true;

            // ApplyTheme writes the normalized name back into Config.ThemeName, so the log line
            // below shows the canonical theme.
            ApplyTheme(Config.ThemeName);

            Debug.Log("[PlanetFocus] Thème IMGUI chargé : " + GetThemeDisplayName(Config.ThemeName));
        }

        /// <summary>
        /// Drops a trailing ".png" in any casing, because GameDatabase URLs have none. For example,
        /// ("duna", "window.png") reads "PlanetFocus/Themes/Duna/window". A hit is logged and
        /// returned. A miss logs a warning and returns a new 1x1 texture of the fallback color, so
        /// the result is never null.
        /// </summary>
        private static Texture2D LoadThemeTexture(string themeName, string fileName, Color fallback)
        {
            string normalizedTheme = NormalizeThemeName(themeName);

            string cleanFileName = fileName;

            if (cleanFileName.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase))
                cleanFileName = cleanFileName.Substring(0, cleanFileName.Length - 4);

            string path = "PlanetFocus/Themes/" + normalizedTheme + "/" + cleanFileName;
            Texture2D texture = GameDatabase.Instance.GetTexture(path, false);

            if (texture != null)
            {
                Debug.Log("[PlanetFocus] Theme asset charge : " + path);
                return texture;
            }

            Debug.LogWarning("[PlanetFocus] Theme asset absent : " + path + ".png");
            return CreateFallbackTexture(fallback);
        }

        /// <summary>
        /// With Config.ThemeName set to "duna", this returns "Theme=DUNA | Key=Duna"; the Key part
        /// is always one of AvailableThemes.
        /// </summary>
        public static string BuildActiveThemeStatus()
        {
            return "Theme=" + GetThemeDisplayName(Config.ThemeName)
                + " | Key=" + NormalizeThemeName(Config.ThemeName);
        }

        /// <summary>
        /// Rebuilds every panel style and the explorer palette for the given theme. Each call
        /// creates new 1x1 fallback textures for any missing theme image and destroys those of
        /// the previous call.
        /// </summary>
        public static void ApplyTheme(string requestedTheme)
        {
            // Unknown names become "MissionControl" here. Every folder path, the stored setting
            // and the palette below use this canonical name.
            string themeName = NormalizeThemeName(requestedTheme);

            // The old textures are destroyed before anything else, because CreateFallbackTexture
            // adds to this same list during the rest of the call. Only the 1x1 textures made by
            // the previous run are freed, never images owned by GameDatabase.
            foreach (Texture2D oldTexture in fallbackTextures)
                Object.Destroy(oldTexture);
            fallbackTextures.Clear();

            // The canonical name is written back, so a request for "DUNA" leaves the configuration
            // holding "Duna".
            Config.ThemeName = themeName;

            // Each panel texture comes from the theme folder or is a flat 1x1 of the given color,
            // so none of these locals is null.
            Texture2D windowTexture = LoadThemeTexture(
                themeName,
                "window.png",
                new Color(0.035f, 0.055f, 0.075f, 0.985f)
            );

            Texture2D titleTexture = LoadThemeTexture(
                themeName,
                "title.png",
                new Color(0.055f, 0.090f, 0.125f, 1f)
            );

            Texture2D panelTexture = LoadThemeTexture(
                themeName,
                "panel.png",
                new Color(0.025f, 0.040f, 0.055f, 1f)
            );

            Texture2D buttonNormal = LoadThemeTexture(
                themeName,
                "button_normal.png",
                new Color(0.075f, 0.105f, 0.135f, 1f)
            );

            Texture2D buttonHover = LoadThemeTexture(
                themeName,
                "button_hover.png",
                new Color(0.105f, 0.175f, 0.235f, 1f)
            );

            Texture2D buttonActive = LoadThemeTexture(
                themeName,
                "button_active.png",
                new Color(0.060f, 0.190f, 0.300f, 1f)
            );

            Texture2D buttonSelected = LoadThemeTexture(
                themeName,
                "button_selected.png",
                new Color(0.035f, 0.310f, 0.555f, 1f)
            );

            Texture2D vesselNormal = LoadThemeTexture(
                themeName,
                "vessel_normal.png",
                new Color(0.095f, 0.160f, 0.220f, 1f)
            );

            Texture2D vesselHover = LoadThemeTexture(
                themeName,
                "vessel_hover.png",
                new Color(0.135f, 0.235f, 0.325f, 1f)
            );

            Texture2D vesselActive = LoadThemeTexture(
                themeName,
                "vessel_active.png",
                new Color(0.045f, 0.275f, 0.455f, 1f)
            );

            Texture2D technicalTexture = LoadThemeTexture(
                themeName,
                "technical.png",
                new Color(0.155f, 0.155f, 0.235f, 1f)
            );

            Texture2D closeNormal = LoadThemeTexture(
                themeName,
                "close_normal.png",
                new Color(0.120f, 0.120f, 0.120f, 1f)
            );

            Texture2D closeHover = LoadThemeTexture(
                themeName,
                "close_hover.png",
                new Color(0.420f, 0.100f, 0.100f, 1f)
            );

            Texture2D closeActive = LoadThemeTexture(
                themeName,
                "close_active.png",
                new Color(0.620f, 0.080f, 0.080f, 1f)
            );

            // Assets décoratifs pris en charge par les thèmes.
            // On conserve les fallbacks si un asset manque.
            FavoriteOffTexture = LoadThemeOptionalTexture(themeName, "favorite_off_18", FavoriteOffTexture);
            FavoriteOnTexture = LoadThemeOptionalTexture(themeName, "favorite_on_18", FavoriteOnTexture);
            FocusTexture = LoadThemeOptionalTexture(themeName, "focus_18", FocusTexture);
            FocusInactiveTexture = LoadThemeOptionalTexture(themeName, "focus_inactive_18", FocusInactiveTexture);
            VesselTexture = LoadThemeOptionalTexture(themeName, "vessel_18", VesselTexture);
            StarIcon = LoadThemeOptionalTexture(themeName, "body_star_18", StarIcon);
            RockyPlanetIcon = LoadThemeOptionalTexture(themeName, "body_rocky_18", RockyPlanetIcon);
            OceanPlanetIcon = LoadThemeOptionalTexture(themeName, "body_ocean_planet_18", OceanPlanetIcon);
            GasGiantIcon = LoadThemeOptionalTexture(themeName, "body_gas_giant_18", GasGiantIcon);
            MoonIcon = LoadThemeOptionalTexture(themeName, "body_moon_18", MoonIcon);
            OceanMoonIcon = LoadThemeOptionalTexture(themeName, "body_ocean_moon_18", OceanMoonIcon);
            UnknownIcon = LoadThemeOptionalTexture(themeName, "body_unknown_18", UnknownIcon);
            WormholeIcon = LoadThemeOptionalTexture(themeName, "body_wormhole_18", WormholeIcon);
            BlackHoleIcon = LoadThemeOptionalTexture(themeName, "body_black_hole_18", BlackHoleIcon);
            TechnicalBodyIcon = LoadThemeOptionalTexture(themeName, "body_technical_18", TechnicalBodyIcon);

            // Order matters. VesselButton copies BodyButton, so CreateBodyStyles must come before
            // CreateVesselStyle. The explorer styles copy Title, ListPanel, Footer, BodyButton and
            // SelectedBodyButton, so all of those must exist first.
            CreateWindowStyle(windowTexture);
            CreateTitleStyles(titleTexture, closeNormal, closeHover, closeActive);
            CreateBodyStyles(buttonNormal, buttonHover, buttonActive, buttonSelected);
            CreateVesselStyle(vesselNormal, vesselHover, vesselActive);
            CreatePanelStyle(panelTexture);
            CreateFooterStyle();
            // This stays after the other Create* calls because it reads ListPanel, Title, Footer,
            // BodyButton and SelectedBodyButton as they were just rebuilt.
            CreateExplorerPalette(themeName);

            // CreateBodyStyles has just built TechnicalBodyButton with its own flat color. These
            // lines give all four states the theme's technical.png, or a 1x1 of (0.155, 0.155,
            // 0.235). They must stay after CreateBodyStyles, which creates the style anew.
            TechnicalBodyButton.normal.background = technicalTexture;
            TechnicalBodyButton.hover.background = technicalTexture;
            TechnicalBodyButton.active.background = technicalTexture;
            TechnicalBodyButton.focused.background = technicalTexture;

            Debug.Log("[PlanetFocus] Theme textures appliquees : " + GetThemeDisplayName(themeName));
        }


        /// <summary>
        /// The branch below picks a theme-specific accentColor. The explorer colors are then made
        /// by blending fixed dark neutrals a small fraction toward that accent, so the themes
        /// differ mostly in tint. The text, button and border styles are built as copies of the
        /// panel styles with new backgrounds and text colors.
        /// </summary>
        private static void CreateExplorerPalette(string themeName)
        {
            string normalized = NormalizeThemeName(themeName);

            Color windowColor;
            Color canvasColor;
            Color textColor;
            Color mutedColor;
            Color panelAccent;
            Color orbitRear;
            Color orbitFront;
            Color accentColor;

            // By this point unknown names have already become "MissionControl", so the final else
            // covers them as well.
            if (normalized == "KSPClassic")
            {
                windowColor = new Color(0.055f, 0.057f, 0.056f, 0.995f);
                canvasColor = new Color(0.018f, 0.020f, 0.020f, 0.995f);
                textColor = new Color(0.94f, 0.95f, 0.91f, 1.0f);
                mutedColor = new Color(0.78f, 0.81f, 0.77f, 1.0f);
                panelAccent = new Color(0.46f, 0.50f, 0.46f, 1.0f);
                orbitRear = new Color(0.34f, 0.38f, 0.34f, 0.20f);
                orbitFront = new Color(0.64f, 0.68f, 0.61f, 0.60f);
                accentColor = new Color(0.74f, 0.78f, 0.38f, 1.0f);
            }
            else if (normalized == "DeepSpace")
            {
                windowColor = new Color(0.035f, 0.026f, 0.050f, 0.995f);
                canvasColor = new Color(0.012f, 0.010f, 0.020f, 0.995f);
                textColor = new Color(0.92f, 0.86f, 1.00f, 1.0f);
                mutedColor = new Color(0.73f, 0.69f, 0.84f, 1.0f);
                panelAccent = new Color(0.43f, 0.37f, 0.56f, 1.0f);
                orbitRear = new Color(0.30f, 0.20f, 0.46f, 0.20f);
                orbitFront = new Color(0.62f, 0.45f, 0.86f, 0.62f);
                accentColor = new Color(0.64f, 0.34f, 0.94f, 1.0f);
            }
            else if (normalized == "KerbalGreen")
            {
                windowColor = new Color(0.026f, 0.050f, 0.032f, 0.995f);
                canvasColor = new Color(0.010f, 0.020f, 0.013f, 0.995f);
                textColor = new Color(0.88f, 1.00f, 0.89f, 1.0f);
                mutedColor = new Color(0.69f, 0.84f, 0.71f, 1.0f);
                panelAccent = new Color(0.35f, 0.56f, 0.39f, 1.0f);
                orbitRear = new Color(0.16f, 0.36f, 0.20f, 0.20f);
                orbitFront = new Color(0.36f, 0.76f, 0.42f, 0.62f);
                accentColor = new Color(0.34f, 0.88f, 0.37f, 1.0f);
            }
            else if (normalized == "Duna")
            {
                windowColor = new Color(0.060f, 0.032f, 0.024f, 0.995f);
                canvasColor = new Color(0.024f, 0.012f, 0.009f, 0.995f);
                textColor = new Color(1.00f, 0.92f, 0.84f, 1.0f);
                mutedColor = new Color(0.86f, 0.71f, 0.62f, 1.0f);
                panelAccent = new Color(0.58f, 0.39f, 0.33f, 1.0f);
                orbitRear = new Color(0.43f, 0.18f, 0.10f, 0.20f);
                orbitFront = new Color(0.84f, 0.39f, 0.21f, 0.62f);
                accentColor = new Color(0.96f, 0.36f, 0.13f, 1.0f);
            }
            else if (normalized == "Monochrome")
            {
                windowColor = new Color(0.050f, 0.050f, 0.050f, 0.995f);
                canvasColor = new Color(0.012f, 0.012f, 0.012f, 0.995f);
                textColor = new Color(0.95f, 0.95f, 0.95f, 1.0f);
                mutedColor = new Color(0.78f, 0.78f, 0.78f, 1.0f);
                panelAccent = new Color(0.45f, 0.45f, 0.45f, 1.0f);
                orbitRear = new Color(0.46f, 0.46f, 0.46f, 0.18f);
                orbitFront = new Color(0.84f, 0.84f, 0.84f, 0.58f);
                accentColor = new Color(0.92f, 0.92f, 0.92f, 1.0f);
            }
            else
            {
                // MissionControl and fallback.
                windowColor = new Color(0.025f, 0.048f, 0.065f, 0.995f);
                canvasColor = new Color(0.010f, 0.020f, 0.028f, 0.995f);
                textColor = new Color(0.91f, 0.97f, 1.00f, 1.0f);
                mutedColor = new Color(0.69f, 0.79f, 0.86f, 1.0f);
                panelAccent = new Color(0.37f, 0.51f, 0.62f, 1.0f);
                orbitRear = new Color(0.14f, 0.29f, 0.40f, 0.20f);
                orbitFront = new Color(0.32f, 0.63f, 0.82f, 0.62f);
                accentColor = new Color(0.20f, 0.62f, 0.90f, 1.0f);
            }

            // These are the fixed neutral bases that every theme blends from below.
            Color panelDark = new Color(0.022f, 0.026f, 0.030f, 0.995f);
            Color canvasDark = new Color(0.006f, 0.009f, 0.012f, 0.997f);
            Color missionText = new Color(0.94f, 0.96f, 0.98f, 1.0f);
            Color missionMuted = new Color(0.73f, 0.78f, 0.82f, 1.0f);
            Color missionAccent = new Color(0.39f, 0.45f, 0.49f, 1.0f);

            // Color.Lerp clamps t to 0..1 and blends alpha too. For example, with MissionControl's
            // accent (0.20, 0.62, 0.90, 1), windowColor = panelDark + 0.035 × (accent −
            // panelDark), which is about (0.028, 0.047, 0.060, 0.995).
            windowColor = Color.Lerp(panelDark, accentColor, 0.035f);
            canvasColor = Color.Lerp(canvasDark, accentColor, 0.018f);
            textColor = Color.Lerp(missionText, accentColor, 0.08f);
            mutedColor = Color.Lerp(missionMuted, accentColor, 0.10f);
            panelAccent = Color.Lerp(missionAccent, accentColor, 0.16f);
            // The blend would raise alpha to 0.18 + 0.22 × 0.82 ≈ 0.36, so alpha is reset to 0.20.
            // In the same way, orbitFront gets 0.62 instead of the roughly 0.76 its blend would
            // give.
            orbitRear = Color.Lerp(new Color(0.10f, 0.13f, 0.15f, 0.18f), accentColor, 0.22f);
            orbitRear.a = 0.20f;
            orbitFront = Color.Lerp(new Color(0.35f, 0.42f, 0.47f, 0.58f), accentColor, 0.42f);
            orbitFront.a = 0.62f;

            ExplorerOrbitRearColor = orbitRear;
            ExplorerOrbitFrontColor = orbitFront;
            ExplorerAccentColor = accentColor;
            ExplorerMutedColor = panelAccent;
            // The border color sits 18% of the way from the muted accent toward the accent, with
            // alpha fixed at 0.78.
            ExplorerBorderColor = Color.Lerp(panelAccent, accentColor, 0.18f);
            ExplorerBorderColor.a = 0.78f;

            // Each explorer background is a new 1x1 texture held in fallbackTextures, so the next
            // ApplyTheme frees it. The border of 1 keeps a single edge pixel from stretching.
            ExplorerWindow = new GUIStyle(GUI.skin.box);
            ExplorerWindow.normal.background = CreateFallbackTexture(windowColor);
            ExplorerWindow.border = new RectOffset(1, 1, 1, 1);
            ExplorerWindow.padding = new RectOffset(8, 8, 8, 8);
            ExplorerWindow.margin = new RectOffset(0, 0, 0, 0);

            // These copies keep ListPanel's, Title's and Footer's layout, font size and alignment,
            // and change only the background or text color.
            ExplorerCanvas = new GUIStyle(ListPanel);
            ExplorerCanvas.normal.background = CreateFallbackTexture(canvasColor);

            ExplorerTitle = new GUIStyle(Title);
            ExplorerTitle.normal.textColor = textColor;

            ExplorerText = new GUIStyle(Footer);
            ExplorerText.normal.textColor = mutedColor;

            ExplorerMutedText = new GUIStyle(ExplorerText);
            ExplorerMutedText.normal.textColor = panelAccent;

            // The button base sits 64% of the way from the canvas color to the window color, then
            // moves 8% toward the accent. Hover and active step 18% and 28% further toward the
            // accent from that base.
            Color buttonNormal = Color.Lerp(canvasColor, windowColor, 0.64f);
            buttonNormal = Color.Lerp(buttonNormal, accentColor, 0.08f);
            Color buttonHover = Color.Lerp(buttonNormal, accentColor, 0.18f);
            Color buttonActive = Color.Lerp(buttonNormal, accentColor, 0.28f);

            ExplorerButton = new GUIStyle(BodyButton);
            ExplorerButton.normal.background = CreateFallbackTexture(buttonNormal);
            ExplorerButton.hover.background = CreateFallbackTexture(buttonHover);
            ExplorerButton.active.background = CreateFallbackTexture(buttonActive);
            // Focused reuses the normal texture, so keyboard focus adds no highlight of its own.
            ExplorerButton.focused.background = ExplorerButton.normal.background;
            ExplorerButton.normal.textColor = mutedColor;
            ExplorerButton.hover.textColor = textColor;
            ExplorerButton.active.textColor = textColor;
            ExplorerButton.alignment = TextAnchor.MiddleCenter;
            // CreateBodyStyles sets BodyButton's size to 12, so this resolves to 12; 10 is only a
            // floor.
            ExplorerButton.fontSize = Mathf.Max(10, BodyButton.fontSize);

            // The "on" look starts 44% of the way from the button base toward the accent, with
            // hover and active a further 18% and 26%. A toggled button is therefore closer to the
            // accent than any state of ExplorerButton.
            Color selectedColor = Color.Lerp(buttonNormal, accentColor, 0.44f);
            Color selectedHover = Color.Lerp(selectedColor, accentColor, 0.18f);

            ExplorerToggleOn = new GUIStyle(SelectedBodyButton);
            ExplorerToggleOn.normal.background = CreateFallbackTexture(selectedColor);
            ExplorerToggleOn.hover.background = CreateFallbackTexture(selectedHover);
            ExplorerToggleOn.active.background = CreateFallbackTexture(Color.Lerp(selectedColor, accentColor, 0.26f));
            ExplorerToggleOn.focused.background = ExplorerToggleOn.normal.background;
            ExplorerToggleOn.normal.textColor = textColor;
            ExplorerToggleOn.hover.textColor = textColor;
            ExplorerToggleOn.active.textColor = textColor;
            ExplorerToggleOn.alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// Like LoadThemeTexture but silent, and it returns the base icon of the same name instead
        /// of creating one, so a theme without the image keeps none of the previous theme's and
        /// the result can be null.
        /// </summary>
        private static Texture2D LoadThemeOptionalTexture(string themeName, string fileName, Texture2D fallbackTexture)
        {
            string normalizedTheme = NormalizeThemeName(themeName);
            string cleanFileName = fileName;

            if (cleanFileName.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase))
                cleanFileName = cleanFileName.Substring(0, cleanFileName.Length - 4);

            string path = "PlanetFocus/Themes/" + normalizedTheme + "/" + cleanFileName;
            Texture2D texture = GameDatabase.Instance.GetTexture(path, false);

            if (texture != null)
                return texture;

            // The fallback reads the base-folder URL, for example
            // "PlanetFocus/Textures/UI/body_moon_18", which is the same one LoadBodyIcons uses.
            return GameDatabase.Instance.GetTexture(TexturePath + cleanFileName, false);
        }

        /// <summary>
        /// Returns the base-folder image, or otherwise a 1x1 texture of the given color after
        /// logging a warning. That fallback is tracked in fallbackTextures, so the next ApplyTheme
        /// destroys it.
        /// </summary>
        private static Texture2D LoadTexture(string textureName, Color fallbackColor)
        {
            Texture2D texture = GameDatabase.Instance.GetTexture(
                TexturePath + textureName,
                false);

            if (texture != null)
                return texture;

            Debug.LogWarning("[PlanetFocus] Texture absente : "
                             + textureName + ".png");

            return CreateFallbackTexture(fallbackColor);
        }

        /// <summary>
        /// Apply uploads the pixel so the texture can be drawn, and as a GUIStyle background the
        /// single pixel stretches over the whole control. HideAndDontSave keeps the texture out of
        /// the hierarchy, out of saving and out of unused-asset unloading. Each one is therefore
        /// added to fallbackTextures so ApplyTheme can destroy it.
        /// </summary>
        private static Texture2D CreateFallbackTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            fallbackTextures.Add(texture);
            return texture;
        }

        /// <summary>
        /// Every one of these comes from the base UI folder. A missing file logs its own warning
        /// and leaves that field null.
        /// </summary>
        private static void LoadBodyIcons()
        {
            StarIcon = LoadOptionalTexture("body_star_18");
            RockyPlanetIcon = LoadOptionalTexture("body_rocky_18");
            OceanPlanetIcon = LoadOptionalTexture("body_ocean_planet_18");
            GasGiantIcon = LoadOptionalTexture("body_gas_giant_18");
            MoonIcon = LoadOptionalTexture("body_moon_18");
            OceanMoonIcon = LoadOptionalTexture("body_ocean_moon_18");
            UnknownIcon = LoadOptionalTexture("body_unknown_18");
            WormholeIcon = LoadOptionalTexture("body_wormhole_18");
            BlackHoleIcon = LoadOptionalTexture("body_black_hole_18");
            TechnicalBodyIcon = LoadOptionalTexture("body_technical_18");
        }

        /// <summary>
        /// Unlike LoadTexture, this creates nothing: a missing file gives a warning and a null
        /// return.
        /// </summary>
        private static Texture2D LoadOptionalTexture(string textureName)
        {
            Texture2D texture = GameDatabase.Instance.GetTexture(
                TexturePath + textureName,
                false);

            if (texture == null)
                Debug.LogWarning("[PlanetFocus] Icône absente : " + textureName + ".png");

            return texture;
        }

        /// <summary>
        /// Any category other than the six listed, including a value outside the enum, gets
        /// UnknownIcon, which can itself be null.
        /// </summary>
        public static Texture2D GetBodyIcon(BodyCategory category)
        {
            switch (category)
            {
                case BodyCategory.Star:
                    return StarIcon;

                case BodyCategory.RockyPlanet:
                    return RockyPlanetIcon;

                case BodyCategory.OceanPlanet:
                    return OceanPlanetIcon;

                case BodyCategory.GasGiant:
                    return GasGiantIcon;

                case BodyCategory.Moon:
                    return MoonIcon;

                case BodyCategory.OceanMoon:
                    return OceanMoonIcon;

                default:
                    return UnknownIcon;
            }
        }

        /// <summary>
        /// Copies GUI.skin.box, then replaces the background with the theme window texture. The
        /// border values are the edge pixels kept unstretched when the background is scaled.
        /// RectOffset takes left, right, top, bottom, so the padding is 6 at the sides, 5 at the
        /// top and 7 at the bottom.
        /// </summary>
        private static void CreateWindowStyle(Texture2D windowTexture)
        {
            Window = new GUIStyle(GUI.skin.box);
            Window.normal.background = windowTexture;
            Window.border = new RectOffset(5, 5, 5, 5);
            Window.padding = new RectOffset(6, 6, 5, 7);
            Window.margin = new RectOffset(0, 0, 0, 0);
        }

        private static void CreateTitleStyles(
            Texture2D titleBarTexture,
            Texture2D closeNormalTexture,
            Texture2D closeHoverTexture,
            Texture2D closeActiveTexture)
        {
            // TitleBar gets a thicker unstretched border (8 at the sides, 7 at top and bottom)
            // than the window. Title is a bold 16-point white label centred in it.
            TitleBar = new GUIStyle(GUI.skin.box);
            TitleBar.normal.background = titleBarTexture;
            TitleBar.border = new RectOffset(8, 8, 7, 7);
            TitleBar.padding = new RectOffset(4, 4, 2, 2);

            Title = new GUIStyle(GUI.skin.label);
            Title.alignment = TextAnchor.MiddleCenter;
            Title.fontStyle = FontStyle.Bold;
            Title.fontSize = 16;
            Title.normal.textColor = Color.white;

            // The text colors are clear, so any label passed to the close button stays invisible
            // and only the backgrounds show. The on* states match the plain states, so the button
            // looks the same when drawn as a toggle.
            CloseButton = new GUIStyle(GUI.skin.button);
            CloseButton.normal.background = closeNormalTexture;
            CloseButton.hover.background = closeHoverTexture;
            CloseButton.active.background = closeActiveTexture;
            CloseButton.focused.background = closeNormalTexture;
            CloseButton.onNormal.background = closeNormalTexture;
            CloseButton.onHover.background = closeHoverTexture;
            CloseButton.onActive.background = closeActiveTexture;
            CloseButton.border = new RectOffset(5, 5, 5, 5);
            CloseButton.padding = new RectOffset(0, 0, 0, 0);
            CloseButton.margin = new RectOffset(0, 0, 0, 0);
            CloseButton.normal.textColor = Color.clear;
            CloseButton.hover.textColor = Color.clear;
            CloseButton.active.textColor = Color.clear;
        }

        private static void CreateBodyStyles(
            Texture2D normalTexture,
            Texture2D hoverTexture,
            Texture2D activeTexture,
            Texture2D selectedTexture)
        {
            // BodyButton is the template for the list styles. SelectedBodyButton,
            // TechnicalBodyButton, both name buttons, VesselButton and ExplorerButton all start as
            // copies, so a change here reaches them unless they set that field themselves.
            BodyButton = new GUIStyle(GUI.skin.button);
            BodyButton.normal.background = normalTexture;
            BodyButton.hover.background = hoverTexture;
            BodyButton.active.background = activeTexture;
            BodyButton.focused.background = normalTexture;
            BodyButton.onNormal.background = normalTexture;
            BodyButton.onHover.background = hoverTexture;
            BodyButton.onActive.background = activeTexture;
            BodyButton.alignment = TextAnchor.MiddleCenter;
            BodyButton.fontSize = 12;
            BodyButton.normal.textColor = new Color(0.92f, 0.94f, 0.97f, 1f);
            BodyButton.hover.textColor = Color.white;
            BodyButton.active.textColor = Color.white;
            BodyButton.border = new RectOffset(5, 5, 5, 5);
            BodyButton.padding = new RectOffset(7, 7, 2, 2);
            BodyButton.margin = new RectOffset(1, 1, 1, 2);

            // All four states use one texture, so hover and press don't change a selected entry's
            // look. Bold white text marks it instead.
            SelectedBodyButton = new GUIStyle(BodyButton);
            SelectedBodyButton.normal.background = selectedTexture;
            SelectedBodyButton.hover.background = selectedTexture;
            SelectedBodyButton.active.background = selectedTexture;
            SelectedBodyButton.focused.background = selectedTexture;
            SelectedBodyButton.fontStyle = FontStyle.Bold;
            SelectedBodyButton.normal.textColor = Color.white;

            // ApplyTheme later replaces this background with technical.png or its own fallback.
            // The muted violet text stays the same in normal, hover and active.
            TechnicalBodyButton = new GUIStyle(BodyButton);
            Texture2D technicalTexture = CreateFallbackTexture(new Color(0.19f, 0.16f, 0.25f, 1f));
            TechnicalBodyButton.normal.background = technicalTexture;
            TechnicalBodyButton.hover.background = technicalTexture;
            TechnicalBodyButton.active.background = technicalTexture;
            TechnicalBodyButton.focused.background = technicalTexture;
            TechnicalBodyButton.normal.textColor = new Color(0.78f, 0.72f, 0.9f, 1f);
            TechnicalBodyButton.hover.textColor = TechnicalBodyButton.normal.textColor;
            TechnicalBodyButton.active.textColor = TechnicalBodyButton.normal.textColor;


            // Left alignment with ImageLeft suits content that carries an icon beside the name.
            // The selected variant below makes the same change on top of SelectedBodyButton.
            BodyNameButton = new GUIStyle(BodyButton);
            BodyNameButton.alignment = TextAnchor.MiddleLeft;
            BodyNameButton.imagePosition = ImagePosition.ImageLeft;
            BodyNameButton.padding = new RectOffset(7, 7, 2, 2);

            SelectedBodyNameButton = new GUIStyle(SelectedBodyButton);
            SelectedBodyNameButton.alignment = TextAnchor.MiddleLeft;
            SelectedBodyNameButton.imagePosition = ImagePosition.ImageLeft;
            SelectedBodyNameButton.padding = new RectOffset(7, 7, 2, 2);
        }

        private static void CreateVesselStyle(
            Texture2D normalTexture,
            Texture2D hoverTexture,
            Texture2D activeTexture)
        {
            // VesselButton inherits BodyButton's text colors and margin. Only the backgrounds,
            // bold 11-point font, border and padding differ.
            VesselButton = new GUIStyle(BodyButton);
            VesselButton.normal.background = normalTexture;
            VesselButton.hover.background = hoverTexture;
            VesselButton.active.background = activeTexture;
            VesselButton.focused.background = normalTexture;
            VesselButton.fontStyle = FontStyle.Bold;
            VesselButton.fontSize = 11;
            VesselButton.alignment = TextAnchor.MiddleCenter;
            VesselButton.border = new RectOffset(7, 7, 7, 7);
            VesselButton.padding = new RectOffset(7, 7, 3, 3);
        }

        private static void CreatePanelStyle(Texture2D panelTexture)
        {
            ListPanel = new GUIStyle(GUI.skin.box);
            ListPanel.normal.background = panelTexture;
            ListPanel.border = new RectOffset(5, 5, 5, 5);
            ListPanel.padding = new RectOffset(3, 3, 3, 3);
            ListPanel.margin = new RectOffset(0, 0, 0, 0);
        }

        private static void CreateFooterStyle()
        {
            // Footer is also the base of LegendLabel here and of ExplorerText in
            // CreateExplorerPalette, so changing its font size or color changes both.
            Footer = new GUIStyle(GUI.skin.label);
            Footer.alignment = TextAnchor.MiddleCenter;
            Footer.fontSize = 10;
            Footer.normal.textColor = new Color(
                0.65f,
                0.70f,
                0.76f,
                1f);

            // LegendLabel is a copy of Footer with only the alignment changed, to the left.
            LegendLabel = new GUIStyle(Footer);

            LegendLabel.alignment = TextAnchor.MiddleLeft;
        }
    }
}
