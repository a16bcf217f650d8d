/*
 * Holds hard-coded reference delta-v tables per star system and looks up entries for a pair of
 * bodies. Both profiles are built once in static initializers. A route resolves only when both
 * bodies climb to the same known system root and that root maps to a profile whose ValuesEncoded
 * is true. Routes are keyed by start and end name, case-insensitively and by direction. The
 * Kcalbeloh profile carries metadata but no routes, so ResolveForRoute can return it while
 * TryGetReferenceRoute returns false.
 */
using System;
using System.Collections.Generic;

namespace PlanetFocus
{
    /// <summary>
    /// Total is stored as given, not computed. In the stock entries it equals Departure + Transfer
    /// + Arrival, for example 3400 + 860 + 860 = 5120 for Kerbin to Mun.
    /// </summary>
    internal sealed class DeltaVReferenceRoute
    {
        public string StartBody;
        public string EndBody;
        public double Departure;
        public double Transfer;
        public double Arrival;
        public double Total;
        public string SourceLabel;
        public string Notes;
    }

    internal sealed class DeltaVReferenceProfile
    {
        private readonly Dictionary<string, DeltaVReferenceRoute> routes
            = new Dictionary<string, DeltaVReferenceRoute>(
                StringComparer.OrdinalIgnoreCase
            );

        public string Id;
        public string DisplayName;
        public string SourceLabel;
        public string SourceAsset;
        public DeltaVReferenceConfidence Confidence;
        public bool ValuesEncoded;

        public void AddRoute(
            string startBody,
            string endBody,
            double departure,
            double transfer,
            double arrival,
            double total,
            string sourceLabel,
            string notes
        )
        {
            var route = new DeltaVReferenceRoute();
            route.StartBody = startBody;
            route.EndBody = endBody;
            route.Departure = departure;
            route.Transfer = transfer;
            route.Arrival = arrival;
            route.Total = total;
            route.SourceLabel = sourceLabel;
            route.Notes = notes;

            // Adding the same start/end pair again, in any casing, replaces the earlier route.
            routes[BuildRouteKey(startBody, endBody)] = route;
        }

        public bool TryGetRoute(
            string startBody,
            string endBody,
            out DeltaVReferenceRoute route
        )
        {
            route = null;

            if (string.IsNullOrEmpty(startBody)
                || string.IsNullOrEmpty(endBody))
            {
                return false;
            }

            return routes.TryGetValue(
                BuildRouteKey(startBody, endBody),
                out route
            );
        }

        /// <summary>
        /// The key is directional, so "Mun&gt;Kerbin" is a different entry from "Kerbin&gt;Mun". No
        /// reverse lookup is attempted.
        /// </summary>
        private static string BuildRouteKey(string startBody, string endBody)
        {
            return startBody + ">" + endBody;
        }
    }

    internal static class DeltaVProfileCatalog
    {
        private static readonly DeltaVReferenceProfile stock
            = BuildStockProfile();

        private static readonly DeltaVReferenceProfile kcalbeloh
            = BuildKcalbelohProfile();

        /// <summary>
        /// Expects a system root. Any body other than "Sun" or one of the Kcalbeloh root names
        /// returns null, so passing a planet directly finds no profile.
        /// </summary>
        public static DeltaVReferenceProfile ResolveForSystem(
            CelestialBody system
        )
        {
            if (system == null || string.IsNullOrEmpty(system.bodyName))
            {
                return null;
            }

            string name = system.bodyName;

            if (IsKcalbelohSystemRoot(name))
            {
                return kcalbeloh;
            }

            if (string.Equals(name, "Sun", StringComparison.OrdinalIgnoreCase))
            {
                return stock;
            }

            return null;
        }

        public static DeltaVReferenceProfile ResolveForRoute(
            CelestialBody start,
            CelestialBody end
        )
        {
            if (start == null || end == null)
            {
                return null;
            }

            CelestialBody startRoot = FindSystemRoot(start);
            CelestialBody endRoot = FindSystemRoot(end);

            DeltaVReferenceProfile startProfile =
                ResolveForSystem(startRoot);
            DeltaVReferenceProfile endProfile =
                ResolveForSystem(endRoot);

            // Reference comparison of the shared static profiles. For example, Mun and Duna both
            // climb to Sun and get the stock profile, while a start under Sun and an end under a
            // Kcalbeloh root get null.
            if (startProfile != null && startProfile == endProfile)
            {
                return startProfile;
            }

            return null;
        }

        public static bool TryGetReferenceRoute(
            CelestialBody start,
            CelestialBody end,
            out DeltaVReferenceRoute route,
            out DeltaVReferenceProfile profile
        )
        {
            route = null;
            profile = ResolveForRoute(start, end);

            if (profile == null || !profile.ValuesEncoded)
            {
                return false;
            }

            // start and end are non-null here, because ResolveForRoute returns null when either is
            // null.
            return profile.TryGetRoute(
                start.bodyName,
                end.bodyName,
                out route
            );
        }

        private static DeltaVReferenceProfile BuildStockProfile()
        {
            var profile = new DeltaVReferenceProfile();
            profile.Id = "Stock-Reference-2022";
            profile.DisplayName = "Stock / Kerbol";
            profile.SourceLabel = "KSP Community Delta-V Map";
            profile.SourceAsset =
                "mapmaker/ksp_cheat_sheets delta_v_map_vanilla/DvMap_A4.png";
            profile.Confidence =
                DeltaVReferenceConfidence.ReferenceValues;
            profile.ValuesEncoded = true;

            // In the notes, Arrival is the low-orbit and landing steps, here 280 + 580 = 860.
            profile.AddRoute(
                "Kerbin", "Mun",
                3400, 860, 860, 5120,
                "Stock reference",
                "3400 orbit + 860 intercept + 280 low orbit + 580 land"
            );
            profile.AddRoute(
                "Kerbin", "Minmus",
                3400, 930, 330, 4660,
                "Stock reference",
                "3400 orbit + 930 intercept + 150 low orbit + 180 land"
            );
            // For interplanetary routes, Transfer combines the Kerbin SOI and intercept steps (930
            // + 130 = 1060), and Arrival combines the low-orbit and landing steps (610 + 1450 =
            // 2060).
            profile.AddRoute(
                "Kerbin", "Duna",
                3400, 1060, 2060, 6520,
                "Stock reference",
                "3400 orbit + 930 Kerbin SOI + 130 intercept + 610 low orbit + 1450 land"
            );
            profile.AddRoute(
                "Kerbin", "Eve",
                3400, 1020, 9380, 13800,
                "Stock reference",
                "3400 orbit + 930 Kerbin SOI + 90 intercept + 1380 low orbit + 8000 ascent/land reference"
            );
            profile.AddRoute(
                "Kerbin", "Moho",
                3400, 1690, 3270, 8360,
                "Stock reference",
                "3400 orbit + 930 Kerbin SOI + 760 intercept + 2400 low orbit + 870 land"
            );
            profile.AddRoute(
                "Kerbin", "Gilly",
                3400, 1160, 440, 5000,
                "Stock reference",
                "3400 orbit + 930 Kerbin SOI + 230 intercept + 410 low orbit + 30 land"
            );
            profile.AddRoute(
                "Kerbin", "Ike",
                3400, 1340, 540, 5280,
                "Stock reference",
                "3400 orbit + 930 Kerbin SOI + 410 intercept + 150 low orbit + 390 land"
            );
            // These routes list only the printed total in their notes; the split into departure,
            // transfer and arrival is not itemised there.
            profile.AddRoute(
                "Kerbin", "Dres",
                3400, 1970, 1300, 6670,
                "Community Delta-V Map",
                "Total printed on DvMap_A4.png: 6670 m/s"
            );
            profile.AddRoute(
                "Kerbin", "Jool",
                3400, 4850, 14000, 22250,
                "Community Delta-V Map",
                "Total printed on DvMap_A4.png: 22250 m/s; Jool has no solid surface"
            );
            profile.AddRoute(
                "Kerbin", "Eeloo",
                3400, 2690, 1370, 7460,
                "Community Delta-V Map",
                "Total printed on DvMap_A4.png: 7460 m/s"
            );

            return profile;
        }

        private static DeltaVReferenceProfile BuildKcalbelohProfile()
        {
            var profile = new DeltaVReferenceProfile();
            profile.Id = "Kcalbeloh-Official-Map";
            profile.DisplayName = "Kcalbeloh System";
            profile.SourceLabel = "Official Kcalbeloh Delta-V Map";
            profile.SourceAsset = "Kcalbeloh dv Map - Bright.png / Dark.png";
            profile.Confidence =
                DeltaVReferenceConfidence.OfficialMapKnown;
            // With ValuesEncoded false and no AddRoute calls, lookups through TryGetReferenceRoute
            // always fail for this system.
            profile.ValuesEncoded = false;

            return profile;
        }

        private static bool IsKcalbelohSystemRoot(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return string.Equals(name, "Kcalbeloh", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "AralcA", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "AralcB", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Maelg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Sunorc", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Climbs referenceBody links and returns the first body below the top whose name is a
        /// known root. Otherwise it returns the topmost body reached, one whose parent is null or
        /// itself. For example, Mun goes to Kerbin and then to Sun, which has no further parent, so
        /// Sun is returned as the fallback.
        /// </summary>
        private static CelestialBody FindSystemRoot(CelestialBody body)
        {
            if (body == null)
            {
                return null;
            }

            CelestialBody cursor = body;
            CelestialBody fallback = body;

            // The 64-step cap ends the walk even if parent links form a cycle longer than one
            // body.
            for (int safety = 0; cursor != null && safety < 64; safety++)
            {
                fallback = cursor;
                CelestialBody parent = cursor.referenceBody;

                if (parent == null || parent == cursor)
                {
                    break;
                }

                if (IsKnownSystemRoot(cursor.bodyName))
                {
                    return cursor;
                }

                cursor = parent;
            }

            return fallback;
        }

        private static bool IsKnownSystemRoot(string name)
        {
            return string.Equals(name, "Sun", StringComparison.OrdinalIgnoreCase)
                || IsKcalbelohSystemRoot(name);
        }
    }
}
