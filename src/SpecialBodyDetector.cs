/*
 * Decides whether a CelestialBody is a wormhole or a black hole by searching config nodes loaded
 * into GameDatabase, and caches each answer by body name. A body counts as a wormhole when a
 * Kopernicus "Body" node with its name has a "Wormhole" child. A body counts as a black hole only
 * if it is a star and either a Singularity node for that name enables an accretion disk, or its
 * Kopernicus Body node has black-hole wording plus at least two structural signals. Cached
 * answers, including negative ones, stay until ClearCache is called, so answers computed before
 * configs change are not rechecked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PlanetFocus {
    public static class SpecialBodyDetector {
        /// <summary>
        /// Keyed case-insensitively, so "Kerbin" and "kerbin" share one entry.
        /// </summary>
        private static readonly Dictionary<string, bool> wormholeCache =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> blackHoleCache =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public static bool IsWormhole(CelestialBody body) {
            // Null or nameless bodies return false and are never cached.
            if (body == null || string.IsNullOrEmpty(body.bodyName)) return false;

            bool cached;
            if (wormholeCache.TryGetValue(body.bodyName, out cached)) {
                return cached;
            }

            // Any exception during the search yields false, and that false is cached like a real
            // answer.
            bool isWormhole = DetectWormholeFromLoadedKopernicusConfig(body.bodyName);

            wormholeCache[body.bodyName] = isWormhole;
            return isWormhole;
        }

        public static bool IsBlackHole(CelestialBody body) {
            if (body == null || string.IsNullOrEmpty(body.bodyName)) return false;

            bool cached;
            if (blackHoleCache.TryGetValue(body.bodyName, out cached)) {
                return cached;
            }

            bool isBlackHole = DetectBlackHole(body);

            blackHoleCache[body.bodyName] = isBlackHole;
            return isBlackHole;
        }

        /// <summary>
        /// After this, the next query for each name searches the config database again.
        /// </summary>
        public static void ClearCache() {
            wormholeCache.Clear();
            blackHoleCache.Clear();
        }

        private static bool DetectWormholeFromLoadedKopernicusConfig(string bodyName) {
            try {
                var allConfigs = GameDatabase.Instance.GetConfigNodes("Kopernicus");
                if (allConfigs == null) return false;

                foreach (var rootNode in allConfigs) {
                    // The first root node containing a matching Body with a Wormhole child decides
                    // the answer.
                    if (ContainsWormholeBodyNode(rootNode, bodyName)) {
                        return true;
                    }
                }
            } catch { }

            return false;
        }

        /// <summary>
        /// Depth-first search. A matching Body node answers for itself without descending into its
        /// children. If it lacks a Wormhole child it returns false, and the caller's loop goes on
        /// to search the sibling nodes.
        /// </summary>
        private static bool ContainsWormholeBodyNode(ConfigNode node, string bodyName) {
            if (node == null) return false;

            if (string.Equals(node.name, "Body", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(node.GetValue("name"), bodyName, StringComparison.OrdinalIgnoreCase)) {
                return node.GetNode("Wormhole") != null;
            }

            var childNodes = node.GetNodes();
            if (childNodes == null) return false;

            foreach (var child in childNodes) {
                if (ContainsWormholeBodyNode(child, bodyName)) {
                    return true;
                }
            }

            return false;
        }

        private static bool DetectBlackHole(CelestialBody body) {
            // Non-stars are rejected before any config search, so they are cached as false.
            if (body == null || !body.isStar) return false;

            try {
                // A Singularity match is decisive on its own and skips the Kopernicus checks.
                if (HasSingularityBlackHoleSignature(body.bodyName)) {
                    return true;
                }

                var allConfigs = GameDatabase.Instance.GetConfigNodes("Kopernicus");
                if (allConfigs == null) return false;

                foreach (var rootNode in allConfigs) {
                    // Only the first matching Body node under each root is examined.
                    var bodyNode = FindBodyNode(rootNode, body.bodyName);
                    if (bodyNode != null && HasConcordantBlackHoleSignals(body, bodyNode)) {
                        return true;
                    }
                }

                return false;
            } catch { }

            return false;
        }

        /// <summary>
        /// Needs both black-hole wording and at least two of four structural signals: a
        /// HazardousBody node, a Light under ScaledVersion, Orbit mode OFF, and a Template named
        /// Sun. For example, a displayName of "Black_Hole" with HazardousBody and mode OFF gives
        /// two signals and true. The same wording with only HazardousBody gives one signal and
        /// false.
        /// </summary>
        private static bool HasConcordantBlackHoleSignals(CelestialBody body, ConfigNode bodyNode) {
            if (body == null || bodyNode == null) return false;

            int structureSignals = 0;
            bool hasExplicitBlackHoleText = false;

            var orbit = bodyNode.GetNode("Orbit");
            var scaledVersion = bodyNode.GetNode("ScaledVersion");
            var properties = bodyNode.GetNode("Properties");

            if (bodyNode.GetNode("HazardousBody") != null) {
                structureSignals++;
            }

            if (scaledVersion != null && scaledVersion.GetNode("Light") != null) {
                structureSignals++;
            }

            if (orbit != null) {
                string mode = orbit.GetValue("mode");
                if (string.Equals(mode, "OFF", StringComparison.OrdinalIgnoreCase)) {
                    structureSignals++;
                }

                // The icon texture path counts as wording, not as a structural signal.
                string iconTexture = orbit.GetValue("iconTexture");
                if (ContainsBlackHoleToken(iconTexture)) {
                    hasExplicitBlackHoleText = true;
                }
            }

            var template = bodyNode.GetNode("Template");
            if (template != null) {
                string templateName = template.GetValue("name");
                if (string.Equals(templateName, "Sun", StringComparison.OrdinalIgnoreCase)) {
                    structureSignals++;
                }
            }

            // The description is read from the runtime body, not from the config node.
            if (ContainsBlackHoleToken(body.bodyDescription)) {
                hasExplicitBlackHoleText = true;
            }

            if (properties != null && ContainsBlackHoleToken(properties.GetValue("displayName"))) {
                hasExplicitBlackHoleText = true;
            }

            return hasExplicitBlackHoleText && structureSignals >= 2;
        }

        private static bool ContainsBlackHoleToken(string value) {
            if (string.IsNullOrEmpty(value)) return false;

            // Underscores and hyphens become spaces, so "Black_Hole" and "BLACK-HOLE" both
            // normalize to "black hole". "BlackHole" matches through the second form.
            string normalized = value.Replace("_", " ").Replace("-", " ").ToLowerInvariant();
            return normalized.Contains("black hole") || normalized.Contains("blackhole");
        }

        /// <summary>
        /// Uses the same pre-order traversal as ContainsWormholeBodyNode but returns the first
        /// matching node itself, or null if none is found.
        /// </summary>
        private static ConfigNode FindBodyNode(ConfigNode node, string bodyName) {
            if (node == null) return null;

            if (string.Equals(node.name, "Body", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(node.GetValue("name"), bodyName, StringComparison.OrdinalIgnoreCase)) {
                return node;
            }

            var childNodes = node.GetNodes();
            if (childNodes == null) return null;

            foreach (var child in childNodes) {
                var found = FindBodyNode(child, bodyName);
                if (found != null) return found;
            }

            return null;
        }

        private static bool HasSingularityBlackHoleSignature(string bodyName) {
            try {
                var singularityConfigs = GameDatabase.Instance.GetConfigNodes("Singularity");
                if (singularityConfigs == null) return false;

                foreach (var rootNode in singularityConfigs) {
                    if (ContainsSingularityBlackHoleNode(rootNode, bodyName)) {
                        return true;
                    }
                }
            } catch { }

            return false;
        }

        private static bool ContainsSingularityBlackHoleNode(ConfigNode node, string bodyName) {
            if (node == null) return false;

            // A node matches when any of four keys equals the body name. It still needs
            // useAccretionDisk to parse as true, and bool.TryParse ignores case. A missing or
            // unparsable value does not stop the search into children.
            if ((NodeValueMatchesBody(node, "name", bodyName) ||
                 NodeValueMatchesBody(node, "body", bodyName) ||
                 NodeValueMatchesBody(node, "bodyName", bodyName) ||
                 NodeValueMatchesBody(node, "target", bodyName))) {
                bool hasAccretionDisk;
                if (bool.TryParse(node.GetValue("useAccretionDisk"), out hasAccretionDisk) && hasAccretionDisk) {
                    return true;
                }
            }

            var childNodes = node.GetNodes();
            if (childNodes == null) return false;

            foreach (var child in childNodes) {
                if (ContainsSingularityBlackHoleNode(child, bodyName)) {
                    return true;
                }
            }

            return false;
        }

        private static bool NodeValueMatchesBody(ConfigNode node, string key, string bodyName) {
            string value = node.GetValue(key);
            // Missing or empty values never match, whatever the key.
            return !string.IsNullOrEmpty(value) &&
                   string.Equals(value, bodyName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
