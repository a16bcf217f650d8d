/*
 * Sorts a celestial body into a BodyCategory from its parent chain and from boolean members read
 * by reflection. Classify checks for a star first. For anything else it checks whether the parent
 * is a star, and only then uses the gas-giant and ocean flags. The reflection helpers look up a
 * bool property by name and then a bool field, public or not. A missing or non-bool member counts
 * as absent, so each check falls back to a rule built from the body's structure.
 */
using System.Reflection;

namespace PlanetFocus
{
    public static class BodyClassifier
    {
        /// <summary>
        /// Compared against body.Radius in the same units, and used only when no isGasGiant member
        /// is readable. For example, with an atmosphere and no ocean, a radius of 2e6 gives a gas
        /// giant and 6e5 does not.
        /// </summary>
        private const double GasGiantRadiusThreshold = 1.5e6;

        private static readonly BindingFlags MemberFlags =
            BindingFlags.Instance
            | BindingFlags.Public
            | BindingFlags.NonPublic;

        public static BodyCategory Classify(CelestialBody body)
        {
            if (body == null)
            {
                return BodyCategory.Unknown;
            }

            if (IsStar(body))
            {
                return BodyCategory.Star;
            }

            // IsStar already returns true when referenceBody is null unless an isStar member reads
            // false, so this branch is reached only for a parentless body that declares itself not
            // a star.
            CelestialBody parent = body.referenceBody;
            if (parent == null)
            {
                return BodyCategory.Unknown;
            }

            // The moon test runs before the gas-giant test, so a body whose parent is not a star
            // is always Moon or OceanMoon, whatever its size.
            bool orbitsPlanet = !IsStar(parent);

            bool hasOcean =
                ReadBooleanMember(body, "ocean", false);

            bool gasGiant = IsGasGiant(body);

            if (orbitsPlanet)
            {
                return hasOcean
                    ? BodyCategory.OceanMoon
                    : BodyCategory.Moon;
            }

            if (gasGiant)
            {
                return BodyCategory.GasGiant;
            }

            if (hasOcean)
            {
                return BodyCategory.OceanPlanet;
            }

            return BodyCategory.RockyPlanet;
        }

        private static bool IsStar(CelestialBody body)
        {
            if (body == null)
            {
                return false;
            }

            bool isStar;

            // A readable isStar member overrides the structural rule, even when it says a
            // parentless body is not a star.
            if (TryReadBooleanMember(body, "isStar", out isStar))
            {
                return isStar;
            }

            return body.referenceBody == null;
        }

        private static bool IsGasGiant(CelestialBody body)
        {
            if (body == null)
            {
                return false;
            }

            bool isGasGiant;

            if (TryReadBooleanMember(body, "isGasGiant", out isGasGiant))
            {
                return isGasGiant;
            }

            // Fallback heuristic: an atmosphere, no ocean and a radius at or above
            // GasGiantRadiusThreshold; all three must hold.
            bool hasAtmosphere =
                ReadBooleanMember(body, "atmosphere", false);

            bool hasOcean =
                ReadBooleanMember(body, "ocean", false);

            return hasAtmosphere
                && !hasOcean
                && body.Radius >= GasGiantRadiusThreshold;
        }

        /// <summary>
        /// Collapses the try-read into a single value, returning fallback when the member is
        /// missing or not a bool.
        /// </summary>
        private static bool ReadBooleanMember(
            object instance,
            string memberName,
            bool fallback
        )
        {
            bool parsed;

            if (TryReadBooleanMember(instance, memberName, out parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Checks a property first and then a field with the same name, and accepts only members
        /// declared exactly as bool. It returns false with value left false when neither qualifies,
        /// so callers can tell "absent" apart from "false".
        /// </summary>
        private static bool TryReadBooleanMember(
            object instance,
            string memberName,
            out bool value
        )
        {
            value = false;

            if (instance == null)
            {
                return false;
            }

            System.Type type = instance.GetType();

            PropertyInfo property =
                type.GetProperty(memberName, MemberFlags);

            if (property != null
                && property.PropertyType == typeof(bool))
            {
                object propertyValue =
                    property.GetValue(instance, null);

                if (propertyValue is bool)
                {
                    value = (bool)propertyValue;
                    return true;
                }
            }

            FieldInfo field =
                type.GetField(memberName, MemberFlags);

            if (field != null
                && field.FieldType == typeof(bool))
            {
                object fieldValue =
                    field.GetValue(instance);

                if (fieldValue is bool)
                {
                    value = (bool)fieldValue;
                    return true;
                }
            }

            return false;
        }
    }
}
