/*
 * Runs one-shot, delayed camera corrections for the map view after it returns to the active
 * vessel, and writes diagnostics about which star lights a body and how that body's scaled-space
 * objects are set up. ProcessPendingVesselReturnSafety waits for a flag and a due time set
 * elsewhere, then clamps the map camera distance and turns the camera above the vessel. It then
 * arms either a surface or an orbiting verification pass 0.35 seconds later, which compares the
 * camera against the stored direction and distance and corrects it again if needed. Each pass
 * clears its pending flag before doing any work, so a request runs at most once.
 * ResolveDaySideLight combines the strongest light accepted by IsKopernicusScaledStarLight with
 * the star found up the body's parent chain, and the Log helpers compare that result with the
 * camera and list the renderers, materials, components and lights that could supply a light
 * direction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow
    {
        /// <summary>
        /// Does nothing until vesselReturnSafetyPending is set and vesselReturnSafetyAt has passed.
        /// It then uses vesselReturnSafetyName, vesselReturnSafetyDistance,
        /// vesselReturnSafetySituation and vesselReturnSafetyBody, which are filled in elsewhere.
        /// Its verification fields feed ProcessPendingVesselSurfaceVerify and
        /// ProcessPendingOrbitingReturnVerify.
        /// </summary>
        private void ProcessPendingVesselReturnSafety()
        {
            if (!vesselReturnSafetyPending)
            {
                return;
            }

            // Unscaled time is used so the delay runs out on wall-clock time even when the game's
            // time scale is paused or changed.
            if (Time.unscaledTime < vesselReturnSafetyAt)
            {
                return;
            }

            // The flag is cleared before the try block, so any skip, early return or exception
            // ends the request for good and it is not retried on later calls.
            vesselReturnSafetyPending = false;

            try
            {
                // If the map was closed during the delay, the request is dropped without a log
                // line.
                if (!MapView.MapIsEnabled)
                {
                    return;
                }

                Vessel activeVessel = FlightGlobals.ActiveVessel;
                PlanetariumCamera mapCamera = MapView.MapCamera;
                // The camera target is also read for the name check and the final log, so a
                // missing target ends the pass here.
                if (activeVessel == null || mapCamera == null || mapCamera.target == null)
                {
                    WritePlanetFocusLog(
                        "VESSEL_RETURN_SAFETY | Skipped=MissingState" +
                        " | Vessel=" + vesselReturnSafetyName);
                    return;
                }

                // Both names must match, compared case-insensitively: the active vessel must still
                // be the requested one and the camera must still target it. Otherwise focus moved
                // during the delay and a correction would move the wrong view.
                if (!string.Equals(activeVessel.vesselName, vesselReturnSafetyName, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(mapCamera.target.name, activeVessel.vesselName, StringComparison.OrdinalIgnoreCase))
                {
                    WritePlanetFocusLog(
                        "VESSEL_RETURN_SAFETY | Skipped=TargetChanged" +
                        " | Expected=" + vesselReturnSafetyName +
                        " | Active=" + activeVessel.vesselName +
                        " | Target=" + mapCamera.target.name);
                    return;
                }

                // The starting distance is kept only for the log, which also shows the distance
                // after SetDistance.
                float before = mapCamera.Distance;
                // The target range stays 5% inside the camera's own limits. For example, with min
                // 10, max 1000 and a safety distance of 50, safeMin is 10.5, safeMax is 950 and
                // desired stays 50. If maxDistance is not positive, the safety distance itself
                // becomes the upper bound.
                float safeMin = mapCamera.minDistance > 0.0f
                                    ? mapCamera.minDistance * 1.05f
                                    : 0.0f;
                float safeMax = mapCamera.maxDistance > 0.0f
                                    ? mapCamera.maxDistance * 0.95f
                                    : vesselReturnSafetyDistance;

                // The margins can cross when the limits are close together. For example, min 100
                // and max 104 give 105 and 98.8, so the raw limits are used instead and Clamp gets
                // a valid range.
                if (safeMax < safeMin)
                {
                    safeMin = mapCamera.minDistance;
                    safeMax = mapCamera.maxDistance;
                }

                float desired = Mathf.Clamp(vesselReturnSafetyDistance, safeMin, safeMax);

                // Landed, splashed and prelaunch all count as surface situations. They are handled
                // like orbiting, but they arm a different verification pass with a looser
                // direction tolerance.
                bool surfaceMode =
                    activeVessel.situation == Vessel.Situations.LANDED ||
                    activeVessel.situation == Vessel.Situations.SPLASHED ||
                    activeVessel.situation == Vessel.Situations.PRELAUNCH;

                bool orbitingMode = activeVessel.situation == Vessel.Situations.ORBITING;

                // Only a camera more than 5% closer than desired counts as too close. For example,
                // with desired 200, any distance below 190 qualifies, while a camera farther out
                // is left alone unless surface or orbiting mode forces a reset.
                bool distanceNeedsCorrection = before < desired * 0.95f;
                bool orientationApplied = false;
                float radialDotBefore = 0.0f;
                Vector3 desiredRadialDirection = Vector3.zero;
                // This is only a log label. ApplyPlanetariumCameraRotationState overwrites it
                // through its out parameter, or one of the failure branches below overwrites it,
                // so the "Pending" value appears in the log only when the vessel has no main body.
                string orientationWrites = surfaceMode
                    ? "SurfacePending"
                    : orbitingMode
                        ? "OrbitingPending"
                        : "UnsupportedSituation";

                // Orientation is only attempted for surface or orbiting vessels that have a main
                // body. Other situations only get the distance check.
                if ((surfaceMode || orbitingMode) && activeVessel.mainBody != null)
                {
                    // This is the world-space vector from the body's centre to the vessel, so its
                    // direction is straight up over the vessel.
                    Vector3d radiusV = activeVessel.GetWorldPos3D() - activeVessel.mainBody.position;
                    if (radiusV.sqrMagnitude > 1e-6)
                    {
                        desiredRadialDirection = ((Vector3)radiusV).normalized;

                        Transform pivot = GetPlanetariumCameraPivot(mapCamera);
                        if (pivot != null && mapCamera.transform != null)
                        {
                            // The camera's offset from its pivot shows which side of the target
                            // the camera is on now.
                            Vector3 actualRadialDirection =
                                mapCamera.transform.position - pivot.position;

                            // If the camera sits on the pivot, the offset is undefined, so the
                            // reverse of its view direction is used. This matches the offset
                            // whenever the camera looks at the pivot.
                            if (actualRadialDirection.sqrMagnitude < 1e-6f)
                            {
                                actualRadialDirection = -mapCamera.transform.forward;
                            }

                            if (actualRadialDirection.sqrMagnitude > 1e-6f)
                            {
                                actualRadialDirection.Normalize();
                                // The cosine between the current and the wanted side is logged for
                                // comparison: 1 means the camera is already straight above, and -1
                                // means it is on the far side.
                                radialDotBefore = Vector3.Dot(
                                    actualRadialDirection,
                                    desiredRadialDirection);

                                // FromToRotation gives the smallest turn that carries the current
                                // offset onto the radial direction. Multiplying it onto the
                                // pivot's rotation turns the whole rig by that amount.
                                Quaternion desiredRotation =
                                    Quaternion.FromToRotation(
                                        actualRadialDirection,
                                        desiredRadialDirection) * pivot.rotation;

                                // Keep azimuth stable while using a fixed, moderate
                                // pitch above the vessel.
                                desiredRotation = Quaternion.Euler(
                                    ContextFocusPitchDegrees,
                                    desiredRotation.eulerAngles.y,
                                    0.0f);

                                // The helper reports whether the rotation was written and returns
                                // a description of its writes. The verification passes are only
                                // armed when it reports success.
                                orientationApplied = ApplyPlanetariumCameraRotationState(
                                    mapCamera,
                                    desiredRotation,
                                    out orientationWrites);

                                if (orientationApplied)
                                {
                                    // The fixed pitch replaces the exact radial alignment, so the
                                    // stored direction becomes the rotation's local back axis.
                                    // That is the side the camera sits on for this rotation, so
                                    // the later verification checks against the pitched direction
                                    // and not the pure radial one.
                                    Vector3 desiredCameraPosition = desiredRotation * Vector3.back;

                                    if (desiredCameraPosition.sqrMagnitude > 1e-6f)
                                    {
                                        desiredRadialDirection = desiredCameraPosition.normalized;
                                    }
                                }
                            }
                            else
                            {
                                orientationWrites = "CurrentDirectionUnavailable";
                            }
                        }
                        else
                        {
                            orientationWrites = "PivotOrTransformUnavailable";
                        }
                    }
                    else
                    {
                        orientationWrites = "RadialVectorZero";
                    }
                }

                // Surface and orbiting vessels always get SetDistance with the clamped value, even
                // when they are not too close. This also re-applies the distance after the
                // rotation change. Other situations are only pushed out when too close.
                if (distanceNeedsCorrection || surfaceMode || orbitingMode)
                {
                    mapCamera.SetDistance(desired);
                }

                // The surface check is armed only when a rotation was written and a usable
                // direction exists, since the later pass compares against that direction.
                if (surfaceMode && orientationApplied && desiredRadialDirection.sqrMagnitude > 1e-6f)
                {
                    vesselSurfaceVerifyPending = true;
                    // The check runs 0.35 seconds later in unscaled time, giving the camera time
                    // to settle before it is compared again.
                    vesselSurfaceVerifyAt = Time.unscaledTime + 0.35f;
                    vesselSurfaceDesiredDirection = desiredRadialDirection;
                    vesselSurfaceVerifyDistance = desired;
                    vesselSurfaceVerifyName = activeVessel.vesselName;
                }

                if (orbitingMode && orientationApplied && desiredRadialDirection.sqrMagnitude > 1e-6f)
                {
                    orbitingReturnVerifyPending = true;
                    orbitingReturnVerifyAt = Time.unscaledTime + 0.35f;
                    orbitingReturnDesiredDirection = desiredRadialDirection;
                    orbitingReturnVerifyDistance = desired;
                    orbitingReturnVerifyVessel = activeVessel.vesselName;
                }

                WritePlanetFocusLog(
                    "VESSEL_RETURN_SAFETY" +
                    " | Vessel=" + vesselReturnSafetyName +
                    " | Situation=" + vesselReturnSafetySituation +
                    " | Body=" + vesselReturnSafetyBody +
                    " | SurfaceMode=" + surfaceMode +
                    " | OrbitingMode=" + orbitingMode +
                    " | Before=" + before +
                    " | SafetyDistance=" + vesselReturnSafetyDistance +
                    " | Desired=" + desired +
                    " | After=" + mapCamera.Distance +
                    " | DistanceCorrected=" + distanceNeedsCorrection +
                    " | OrientationApplied=" + orientationApplied +
                    " | RadialDotBefore=" + radialDotBefore +
                    " | DesiredRadialDirection=" + desiredRadialDirection.ToString("R") +
                    " | OrientationWrites=" + orientationWrites +
                    " | Min=" + mapCamera.minDistance +
                    " | Max=" + mapCamera.maxDistance +
                    " | Target=" + mapCamera.target.name);
            }
            catch (Exception ex)
            {
                // Exceptions are logged by type and message only. The pending flag is already
                // cleared, so the request is not repeated.
                WritePlanetFocusLog("ERROR | VESSEL_RETURN_SAFETY | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// This is the second pass for landed, splashed or prelaunch vessels, armed by
        /// ProcessPendingVesselReturnSafety. It uses the same due-time gate and clear-first rule,
        /// and it re-applies direction and distance only if the camera has drifted.
        /// </summary>
        private void ProcessPendingVesselSurfaceVerify()
        {
            if (!vesselSurfaceVerifyPending)
            {
                return;
            }

            if (Time.unscaledTime < vesselSurfaceVerifyAt)
            {
                return;
            }

            vesselSurfaceVerifyPending = false;

            try
            {
                if (!MapView.MapIsEnabled)
                {
                    return;
                }

                Vessel activeVessel = FlightGlobals.ActiveVessel;
                PlanetariumCamera mapCamera = MapView.MapCamera;
                // The vessel must still carry the stored name and still be the camera target. Any
                // mismatch, or missing state, is logged as TargetChanged.
                if (activeVessel == null ||
                    mapCamera == null ||
                    mapCamera.target == null ||
                    !string.Equals(activeVessel.vesselName, vesselSurfaceVerifyName, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(mapCamera.target.name, activeVessel.vesselName, StringComparison.OrdinalIgnoreCase))
                {
                    WritePlanetFocusLog("VESSEL_SURFACE_VERIFY | Skipped=TargetChanged | Expected=" + vesselSurfaceVerifyName);
                    return;
                }

                Transform pivot = GetPlanetariumCameraPivot(mapCamera);
                if (pivot == null || mapCamera.transform == null)
                {
                    WritePlanetFocusLog("VESSEL_SURFACE_VERIFY | Skipped=CameraUnavailable | Vessel=" + vesselSurfaceVerifyName);
                    return;
                }

                // This repeats the offset measurement from the first pass, including the fallback
                // to the reverse view direction when the camera sits on the pivot.
                Vector3 actualDirection = mapCamera.transform.position - pivot.position;
                if (actualDirection.sqrMagnitude < 1e-6f)
                {
                    actualDirection = -mapCamera.transform.forward;
                }

                if (actualDirection.sqrMagnitude < 1e-6f)
                {
                    WritePlanetFocusLog("VESSEL_SURFACE_VERIFY | Skipped=DirectionUnavailable | Vessel=" + vesselSurfaceVerifyName);
                    return;
                }

                actualDirection.Normalize();

                // A zero stored direction ends the pass without a log line. The arming condition
                // in the first pass normally prevents this.
                Vector3 desiredDirection = vesselSurfaceDesiredDirection;
                if (desiredDirection.sqrMagnitude < 1e-6f)
                {
                    return;
                }

                desiredDirection.Normalize();

                // Both vectors are unit length, so dot is the cosine of the angle between them.
                // The 0.85 threshold allows roughly 32 degrees of drift before a correction.
                float dot = Vector3.Dot(actualDirection, desiredDirection);
                float before = mapCamera.Distance;

                bool orientationCorrected = dot < 0.85f;
                string orientationWrite = "NotNeeded";
                if (orientationCorrected)
                {
                    // Only the smallest corrective turn is applied here. The fixed pitch is not
                    // applied again, because the stored direction already includes it.
                    Quaternion desiredRotation =
                        Quaternion.FromToRotation(actualDirection, desiredDirection) *
                        pivot.rotation;

                    // If the write fails, orientationCorrected drops back to false and the log
                    // shows the helper's write description.
                    orientationCorrected = ApplyPlanetariumCameraRotationState(
                        mapCamera,
                        desiredRotation,
                        out orientationWrite);
                }

                // Only a camera that is too close is corrected. For example, with a stored
                // distance of 200, a distance of 185 triggers a reset, while 400 is left
                // unchanged.
                bool distanceCorrected = mapCamera.Distance < vesselSurfaceVerifyDistance * 0.95f;
                // A successful rotation also re-applies the stored distance, even when the
                // distance itself was within tolerance.
                if (distanceCorrected || orientationCorrected)
                {
                    mapCamera.SetDistance(vesselSurfaceVerifyDistance);
                }

                WritePlanetFocusLog(
                    "VESSEL_SURFACE_VERIFY" +
                    " | Vessel=" + vesselSurfaceVerifyName +
                    " | Dot=" + dot +
                    " | DesiredDirection=" + desiredDirection.ToString("R") +
                    " | ActualDirection=" + actualDirection.ToString("R") +
                    " | BeforeDistance=" + before +
                    " | DesiredDistance=" + vesselSurfaceVerifyDistance +
                    " | AfterDistance=" + mapCamera.Distance +
                    " | OrientationCorrected=" + orientationCorrected +
                    " | DistanceCorrected=" + distanceCorrected +
                    " | Writes=" + orientationWrite);
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | VESSEL_SURFACE_VERIFY | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// This is the second pass for orbiting vessels. It follows the surface pass, but it also
        /// requires the vessel to still be orbiting, uses a tighter direction tolerance, and
        /// corrects distance errors in both directions.
        /// </summary>
        private void ProcessPendingOrbitingReturnVerify()
        {
            if (!orbitingReturnVerifyPending)
            {
                return;
            }

            if (Time.unscaledTime < orbitingReturnVerifyAt)
            {
                return;
            }

            orbitingReturnVerifyPending = false;

            try
            {
                Vessel activeVessel = FlightGlobals.ActiveVessel;
                PlanetariumCamera mapCamera = MapView.MapCamera;

                // If the vessel has left orbit during the delay, for example by reaching the
                // surface, the pass is skipped and the orbit-specific target is not applied.
                if (activeVessel == null ||
                    mapCamera == null ||
                    mapCamera.target == null ||
                    activeVessel.situation != Vessel.Situations.ORBITING ||
                    !string.Equals(activeVessel.vesselName, orbitingReturnVerifyVessel, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(mapCamera.target.name, activeVessel.vesselName, StringComparison.OrdinalIgnoreCase))
                {
                    WritePlanetFocusLog("ORBITING_RETURN_VERIFY | Skipped=TargetOrSituationChanged | Expected=" + orbitingReturnVerifyVessel);
                    return;
                }

                Transform pivot = GetPlanetariumCameraPivot(mapCamera);
                if (pivot == null || mapCamera.transform == null)
                {
                    WritePlanetFocusLog("ORBITING_RETURN_VERIFY | Skipped=CameraUnavailable | Vessel=" + orbitingReturnVerifyVessel);
                    return;
                }

                Vector3 actualDirection = mapCamera.transform.position - pivot.position;
                if (actualDirection.sqrMagnitude < 1e-6f)
                {
                    actualDirection = -mapCamera.transform.forward;
                }

                if (actualDirection.sqrMagnitude < 1e-6f)
                {
                    WritePlanetFocusLog("ORBITING_RETURN_VERIFY | Skipped=DirectionUnavailable | Vessel=" + orbitingReturnVerifyVessel);
                    return;
                }

                actualDirection.Normalize();

                Vector3 desiredDirection = orbitingReturnDesiredDirection;
                if (desiredDirection.sqrMagnitude < 1e-6f)
                {
                    return;
                }

                desiredDirection.Normalize();

                float dot = Vector3.Dot(actualDirection, desiredDirection);

                // The 0.92 threshold allows only about 23 degrees of drift, which is tighter than
                // the surface pass's 0.85.
                bool orientationCorrected = dot < 0.92f;
                string orientationWrite = "NotNeeded";

                if (orientationCorrected)
                {
                    Quaternion desiredRotation =
                        Quaternion.FromToRotation(actualDirection, desiredDirection) *
                        pivot.rotation;

                    orientationCorrected = ApplyPlanetariumCameraRotationState(
                        mapCamera,
                        desiredRotation,
                        out orientationWrite);
                }

                // The tolerance is 5% of the stored distance, but never less than 0.5. For
                // example, with a stored distance of 200, anything outside 190 to 210 is reset.
                // With a stored distance of 5, anything more than 0.5 away is reset.
                bool distanceCorrected =
                    Mathf.Abs(mapCamera.Distance - orbitingReturnVerifyDistance) >
                    Mathf.Max(0.5f, orbitingReturnVerifyDistance * 0.05f);

                if (distanceCorrected || orientationCorrected)
                {
                    mapCamera.SetDistance(orbitingReturnVerifyDistance);
                }

                WritePlanetFocusLog(
                    "ORBITING_RETURN_VERIFY" +
                    " | Vessel=" + orbitingReturnVerifyVessel +
                    " | Dot=" + dot +
                    " | DesiredDirection=" + desiredDirection.ToString("R") +
                    " | ActualDirection=" + actualDirection.ToString("R") +
                    " | DesiredDistance=" + orbitingReturnVerifyDistance +
                    " | CurrentDistance=" + mapCamera.Distance +
                    " | OrientationCorrected=" + orientationCorrected +
                    " | DistanceCorrected=" + distanceCorrected +
                    " | Writes=" + orientationWrite);
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | ORBITING_RETURN_VERIFY | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Walks up the reference-body chain starting at the body's parent, not the body itself,
        /// and returns the first star it finds. For a moon of a planet that orbits a star, the
        /// planet is tested first and then the star is returned. It returns null for a null body,
        /// when a black hole comes first, or when the chain ends without a star.
        /// </summary>
        private CelestialBody ResolveLightSource(CelestialBody body)
        {
            if (body == null)
            {
                return null;
            }

            CelestialBody parent = body.referenceBody;
            // The visited set stops the walk if the parent links ever form a loop, so the method
            // always ends.
            HashSet<CelestialBody> visited = new HashSet<CelestialBody>();

            while (parent != null && !visited.Contains(parent))
            {
                visited.Add(parent);

                // A black hole in the parent chain means no star is used as light source.
                if (SpecialBodyDetector.IsBlackHole(parent))
                {
                    return null;
                }

                // BodyClassifier decides what counts as a star, so a body is only used as a light
                // source if it is classified as Star.
                if (BodyClassifier.Classify(parent) == BodyCategory.Star)
                {
                    return parent;
                }

                CelestialBody next = parent.referenceBody;
                // A missing parent, or a body that is its own reference body, marks the root of
                // the chain and ends the search.
                if (next == null || next == parent)
                {
                    break;
                }

                parent = next;
            }

            return null;
        }
        /// <summary>
        /// Holds the result of ResolveDaySideLight. Method and Confidence are text labels used in
        /// the logs, and an invalid result keeps the "None" defaults with a zero direction.
        /// </summary>
        private struct DaySideLightResolution
        {
            public bool Valid;
            public string SourceName;
            public string Method;
            public string Confidence;
            /// <summary>
            /// When Valid is true, this is a unit vector pointing from the lit body toward the
            /// light source. Otherwise it is zero.
            /// </summary>
            public Vector3d IncomingDirection;
            /// <summary>
            /// This is the chosen runtime light's intensity. The hierarchy-only fallback sets it to
            /// zero, since no scene light was used.
            /// </summary>
            public float Intensity;
        }

        /// <summary>
        /// Picks a light direction for a body in three stages. First it uses the brightest scene
        /// light accepted by IsKopernicusScaledStarLight, unless that light belongs to the
        /// hierarchy star but points more than about 26 degrees away from it. If no usable light
        /// exists, it uses the direction to the hierarchy star. If neither exists, it returns an
        /// invalid result labelled with the reason.
        /// </summary>
        private DaySideLightResolution ResolveDaySideLight(CelestialBody body)
        {
            // All fields start in the invalid state, so every early return and the catch branch
            // hand back a usable, invalid result.
            DaySideLightResolution result = new DaySideLightResolution();
            result.Valid = false;
            result.SourceName = "None";
            result.Method = "None";
            result.Confidence = "None";
            result.IncomingDirection = Vector3d.zero;
            result.Intensity = 0.0f;

            if (body == null)
            {
                return result;
            }

            try
            {
                // FindObjectsOfType scans every active Light in the loaded scenes on each call, so
                // the method's cost grows with the number of lights.
                UnityEngine.Object[] allLights = UnityEngine.Object.FindObjectsOfType(typeof(Light));
                Light bestScaledStarLight = null;
                string scaledStarOwnerName = "None";
                float bestScaledStarIntensity = 0.0f;

                foreach (UnityEngine.Object rawLight in allLights)
                {
                    Light light = rawLight as Light;
                    if (!IsKopernicusScaledStarLight(light))
                    {
                        continue;
                    }

                    // Disabled lights and lights with an intensity of 0.000001 or less cannot be
                    // the dominant source.
                    if (light.transform == null ||
                        !light.enabled ||
                        light.intensity <= 0.000001f)
                    {
                        continue;
                    }

                    // The comparison is strict, so when two lights tie, the one found first stays.
                    // The owner name is read from the same light that wins.
                    if (light.intensity > bestScaledStarIntensity)
                    {
                        bestScaledStarIntensity = light.intensity;
                        bestScaledStarLight = light;
                        scaledStarOwnerName = GetScaledStarLightOwnerName(light);
                    }
                }

                CelestialBody hierarchicalLightSource = ResolveLightSource(body);
                Vector3d geometricLightDirection = Vector3d.zero;
                bool hasGeometricLightDirection = false;
                if (hierarchicalLightSource != null)
                {
                    // This is the world-space direction from the body to the star found by
                    // ResolveLightSource. It is normalized only when it has length, and only then
                    // counted as usable.
                    geometricLightDirection = hierarchicalLightSource.position - body.position;
                    if (geometricLightDirection.sqrMagnitude > 1.0e-6)
                    {
                        geometricLightDirection.Normalize();
                        hasGeometricLightDirection = true;
                    }
                }

                if (bestScaledStarLight != null)
                {
                    // Kopernicus/Unity convention: the light faces its incoming direction.
                    // Therefore -transform.forward is the vector from the illuminated
                    // body toward the emitting star.
                    Vector3d runtimeIncomingDirection = -(Vector3d)bestScaledStarLight.transform.forward;
                    // A zero-length forward vector would give no direction, so that light is
                    // ignored and the hierarchy fallback below is used.
                    if (runtimeIncomingDirection.sqrMagnitude > 1.0e-6)
                    {
                        runtimeIncomingDirection.Normalize();

                        // Defensive validation: a runtime light owned by the hierarchy star
                        // must also point roughly toward that star. If it does not, reject
                        // it and use the hierarchy geometry instead.
                        if (hasGeometricLightDirection &&
                            !string.IsNullOrEmpty(scaledStarOwnerName) &&
                            string.Equals(scaledStarOwnerName, hierarchicalLightSource.bodyName, StringComparison.OrdinalIgnoreCase))
                        {
                            double hierarchyConsistency = Vector3d.Dot(
                                runtimeIncomingDirection,
                                geometricLightDirection);

                            // A dot below 0.9 means the runtime light is more than about 26
                            // degrees away from the geometric direction. The geometry wins in that
                            // case, but the runtime intensity is still reported.
                            if (hierarchyConsistency < 0.9)
                            {
                                WritePlanetFocusLog(
                                    "DAY_SIDE_LIGHT_CONSISTENCY_REJECT" +
                                    " | Body=" + body.bodyName +
                                    " | RuntimeOwner=" + scaledStarOwnerName +
                                    " | HierarchyStar=" + hierarchicalLightSource.bodyName +
                                    " | RuntimeIntensity=" + bestScaledStarIntensity +
                                    " | ConsistencyDot=" + hierarchyConsistency +
                                    " | RuntimeDirection=" + runtimeIncomingDirection.ToString("R") +
                                    " | GeometryDirection=" + geometricLightDirection.ToString("R") +
                                    " | Action=UseHierarchyGeometry");

                                result.Valid = true;
                                result.SourceName = hierarchicalLightSource.bodyName;
                                result.Method = "HierarchyStarConsistencyOverride";
                                result.Confidence = "High";
                                result.Intensity = bestScaledStarIntensity;
                                result.IncomingDirection = geometricLightDirection;
                                return result;
                            }

                            WritePlanetFocusLog(
                                "DAY_SIDE_LIGHT_CONSISTENCY_ACCEPT" +
                                " | Body=" + body.bodyName +
                                " | RuntimeOwner=" + scaledStarOwnerName +
                                " | HierarchyStar=" + hierarchicalLightSource.bodyName +
                                " | ConsistencyDot=" + hierarchyConsistency);
                        }

                        // This path is also taken with no consistency check when the owner name
                        // differs from the hierarchy star, is empty, or no geometric direction
                        // exists.
                        result.Valid = true;
                        result.SourceName = scaledStarOwnerName;
                        result.Method = "KopernicusDominantScaledLight";
                        result.Intensity = bestScaledStarIntensity;

                        // Confidence depends only on intensity. For example, 0.5 gives High, 0.005
                        // gives Medium, and 0.0005 gives Low, because any light that got this far
                        // is above 0.000001.
                        if (bestScaledStarIntensity >= 0.1f)
                        {
                            result.Confidence = "High";
                        }
                        else if (bestScaledStarIntensity >= 0.001f)
                        {
                            result.Confidence = "Medium";
                        }
                        else
                        {
                            result.Confidence = "Low";
                        }

                        result.IncomingDirection = runtimeIncomingDirection;
                        return result;
                    }
                }

                // This is reached when no light passed the filters or the chosen light had no
                // usable direction.
                if (hasGeometricLightDirection)
                {
                    result.Valid = true;
                    result.SourceName = hierarchicalLightSource.bodyName;
                    result.Method = "HierarchyStarFallback";
                    result.Confidence = "Medium";
                    result.Intensity = 0.0f;
                    // The hierarchy direction serves only as a fallback.
                    result.IncomingDirection = geometricLightDirection;
                    return result;
                }

                result.Method = "NoReliableSource";
                result.Confidence = "None";
            }
            catch
            {
                // Any exception from the scene scan or the owner lookups leaves Valid false and
                // labels the result ResolverError, without logging the exception.
                result.Method = "ResolverError";
                result.Confidence = "None";
            }

            return result;
        }
        /// <summary>
        /// Logs the resolved light for a body, then checks which side of the body the map camera
        /// currently faces. The camera's offset from its pivot is compared with the incoming light
        /// direction. Nothing beyond the first log line is written when the result is invalid or
        /// the camera state is unusable.
        /// </summary>
        private void LogResolvedDaySideLight(CelestialBody body)
        {
            if (body == null)
            {
                return;
            }

            DaySideLightResolution resolved = ResolveDaySideLight(body);

            WritePlanetFocusLog(
                "DAY_SIDE_LIGHT_RESOLVED" +
                " | Body=" + body.bodyName +
                " | Valid=" + resolved.Valid +
                " | Source=" + resolved.SourceName +
                " | Method=" + resolved.Method +
                " | Confidence=" + resolved.Confidence +
                " | Intensity=" + resolved.Intensity +
                " | IncomingDirection=" + resolved.IncomingDirection.ToString("R"));

            PlanetariumCamera camera = MapView.MapCamera;
            if (!resolved.Valid || camera == null || camera.transform == null)
            {
                return;
            }

            Transform pivot = GetPlanetariumCameraPivot(camera);
            if (pivot == null)
            {
                return;
            }

            // The pivot-to-camera offset gives the side of the target the camera looks from.
            Vector3 cameraRadialDirectionUnity = camera.transform.position - pivot.position;
            if (cameraRadialDirectionUnity.sqrMagnitude <= 1.0e-6f)
            {
                return;
            }

            cameraRadialDirectionUnity.Normalize();

            // The double-precision direction is converted to a float vector here, before
            // normalizing and taking the dot product.
            Vector3 incomingDirectionUnity = resolved.IncomingDirection;
            if (incomingDirectionUnity.sqrMagnitude <= 1.0e-6f)
            {
                return;
            }

            incomingDirectionUnity.Normalize();

            // Both vectors are unit length, so the dot is a cosine. A value of at least 0.75
            // (within about 41 degrees) counts as the day side, a value of -0.25 or less counts as
            // the night side, and anything in between counts as near the terminator.
            double cameraDotIncoming = Vector3.Dot(incomingDirectionUnity, cameraRadialDirectionUnity);

            WritePlanetFocusLog(
                "DAY_SIDE_LIGHT_CAMERA_CHECK" +
                " | Body=" + body.bodyName +
                " | Source=" + resolved.SourceName +
                " | Method=" + resolved.Method +
                " | Confidence=" + resolved.Confidence +
                " | Dot=" + cameraDotIncoming +
                " | CoordinateSpace=ScaledPivot" +
                " | Interpretation=" +
                    (cameraDotIncoming >= 0.75
                        ? "CameraFacingResolvedDaySide"
                        : cameraDotIncoming <= -0.25
                            ? "CameraFacingResolvedNightSide"
                            : "CameraNearResolvedTerminator"));
        }
        /// <summary>
        /// Lists every renderer under the body's scaled-space object, with its materials and
        /// shaders, then passes each material to LogInterestingMaterialProperties for its
        /// light-related values.
        /// </summary>
        private void LogBodyRendererMaterials(CelestialBody body)
        {
            if (body == null || body.scaledBody == null)
            {
                return;
            }

            // The true argument includes inactive children, so disabled renderers are also counted
            // and logged.
            Renderer[] renderers = body.scaledBody.GetComponentsInChildren<Renderer>(true);

            WritePlanetFocusLog(
                "BODY_RENDERER_COUNT | Body=" + body.bodyName +
                " | Count=" + renderers.Length);

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                // sharedMaterials is read instead of materials, so logging does not create
                // per-renderer material copies.
                Material[] materials = renderer.sharedMaterials;

                WritePlanetFocusLog(
                    "BODY_RENDERER" +
                    " | Body=" + body.bodyName +
                    " | Renderer=" + renderer.GetType().FullName +
                    " | GameObject=" + renderer.gameObject.name +
                    " | Enabled=" + renderer.enabled +
                    " | MaterialCount=" + materials.Length);

                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    // Materials that are null or have no shader are skipped, because nothing can
                    // be read from them.
                    if (material == null || material.shader == null)
                    {
                        continue;
                    }

                    WritePlanetFocusLog(
                        "BODY_MATERIAL" +
                        " | Body=" + body.bodyName +
                        " | Renderer=" + renderer.gameObject.name +
                        " | Material=" + material.name +
                        " | Shader=" + material.shader.name);

                    LogInterestingMaterialProperties(body, renderer, material);
                }
            }
        }

        /// <summary>
        /// Logs shader properties whose names suggest a light or direction input. Their names come
        /// from UnityEditor.ShaderUtil through reflection, so nothing is logged when that type
        /// cannot be loaded.
        /// </summary>
        private void LogInterestingMaterialProperties(
            CelestialBody body,
            Renderer renderer,
            Material material)
        {
            if (body == null || renderer == null || material == null || material.shader == null)
            {
                return;
            }

            Shader shader = material.shader;
            // A count of zero also covers every failure of the reflection lookup, so the loop only
            // runs when property names can actually be read.
            int propertyCount = ShaderUtilProxyGetPropertyCount(shader);
            if (propertyCount <= 0)
            {
                return;
            }

            for (int i = 0; i < propertyCount; i++)
            {
                string propertyName = ShaderUtilProxyGetPropertyName(shader, i);
                if (string.IsNullOrEmpty(propertyName))
                {
                    continue;
                }

                // The match ignores case. For example, a property named "_SunDir" passes because
                // it contains "sun" and "dir".
                string lower = propertyName.ToLowerInvariant();
                if (!lower.Contains("sun") &&
                    !lower.Contains("light") &&
                    !lower.Contains("dir") &&
                    !lower.Contains("source") &&
                    !lower.Contains("star"))
                {
                    continue;
                }

                // HasProperty confirms that the material actually exposes the named property
                // before any read is attempted.
                if (!material.HasProperty(propertyName))
                {
                    continue;
                }

                string valueText = "Unread";

                // This diagnostic only reads shader properties; assets are never rewritten.
                try
                {
                    // Reads are tried in the order vector, then colour, then float. The first read
                    // that does not throw supplies the text, and the value stays "Unread" if all
                    // three throw.
                    valueText = "Vector=" + material.GetVector(propertyName).ToString("R");
                }
                catch
                {
                    try
                    {
                        valueText = "Color=" + material.GetColor(propertyName).ToString();
                    }
                    catch
                    {
                        try
                        {
                            valueText = "Float=" + material.GetFloat(propertyName).ToString();
                        }
                        catch
                        {
                            // Texture, matrix, or shader-specific property layouts may
                            // reject direct reads; the value is then logged as Unread.
                        }
                    }
                }

                WritePlanetFocusLog(
                    "BODY_MATERIAL_LIGHT_PROPERTY" +
                    " | Body=" + body.bodyName +
                    " | Renderer=" + renderer.gameObject.name +
                    " | Material=" + material.name +
                    " | Shader=" + shader.name +
                    " | Property=" + propertyName +
                    " | Value=" + valueText);
            }
        }

        /// <summary>
        /// Looks up UnityEditor.ShaderUtil by name on every call and invokes its static
        /// GetPropertyCount. A missing type, a missing method, a non-int result or any exception
        /// all give zero, so callers never see an exception.
        /// </summary>
        private int ShaderUtilProxyGetPropertyCount(Shader shader)
        {
            if (shader == null)
            {
                return 0;
            }

            try
            {
                Type shaderUtilType = Type.GetType("UnityEditor.ShaderUtil, UnityEditor");
                if (shaderUtilType == null)
                {
                    return 0;
                }

                System.Reflection.MethodInfo method =
                    shaderUtilType.GetMethod(
                        "GetPropertyCount",
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Static);

                if (method == null)
                {
                    return 0;
                }

                object result = method.Invoke(null, new object[] { shader });
                // Only a boxed int is accepted. Any other return type is treated as having no
                // properties.
                return result is int ? (int)result : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Uses the same reflection lookup as the count helper and invokes GetPropertyName for one
        /// index. Every failure gives null, which the caller skips.
        /// </summary>
        private string ShaderUtilProxyGetPropertyName(Shader shader, int index)
        {
            if (shader == null)
            {
                return null;
            }

            try
            {
                Type shaderUtilType = Type.GetType("UnityEditor.ShaderUtil, UnityEditor");
                if (shaderUtilType == null)
                {
                    return null;
                }

                System.Reflection.MethodInfo method =
                    shaderUtilType.GetMethod(
                        "GetPropertyName",
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Static);

                if (method == null)
                {
                    return null;
                }

                object result = method.Invoke(null, new object[] { shader, index });
                return result == null ? null : result.ToString();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Lists components under the body's scaled-space object whose type name suggests lighting,
        /// shaders or scaled rendering, and logs the members that ReadInterestingRuntimeMembers
        /// reports for each one.
        /// </summary>
        private void LogBodyRendererLightMembers(CelestialBody body)
        {
            if (body == null || body.scaledBody == null)
            {
                return;
            }

            // This includes inactive children, and every component type, not just renderers.
            Component[] components = body.scaledBody.GetComponentsInChildren<Component>(true);

            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();
                // FullName can be null for some types, so the short name is used then, keeping the
                // lowercase match below safe.
                string fullName = type.FullName != null ? type.FullName : type.Name;
                string lower = fullName.ToLowerInvariant();

                // The filter matches the type's full name, namespace included, so a namespace
                // containing one of these words also lets a component through.
                if (!lower.Contains("light") &&
                    !lower.Contains("sun") &&
                    !lower.Contains("shader") &&
                    !lower.Contains("scaled"))
                {
                    continue;
                }

                WritePlanetFocusLog(
                    "BODY_RENDER_COMPONENT" +
                    " | Body=" + body.bodyName +
                    " | GameObject=" + component.gameObject.name +
                    " | Component=" + fullName +
                    " | Members=" + ReadInterestingRuntimeMembers(component));
            }
        }

        /// <summary>
        /// Logs every light-direction candidate it can find for a body, so they can be compared in
        /// one place: the resolved day-side light, the direction to the hierarchy star, and each
        /// directional scene light whose name passes the filter.
        /// </summary>
        private void LogCandidateLightingDirections(CelestialBody body)
        {
            if (body == null)
            {
                return;
            }

            DaySideLightResolution resolved = ResolveDaySideLight(body);
            if (resolved.Valid)
            {
                WritePlanetFocusLog(
                    "LIGHT_DIRECTION_CANDIDATE" +
                    " | Body=" + body.bodyName +
                    " | Name=ResolvedDaySideLight" +
                    " | Source=" + resolved.SourceName +
                    " | Direction=" + resolved.IncomingDirection.ToString("R"));
            }

            // ResolveDaySideLight has already computed this direction internally, but this call
            // works it out again from ResolveLightSource so it can be logged directly.
            CelestialBody source = ResolveLightSource(body);
            if (source != null)
            {
                // This direction is logged even when it is too short to normalize, in which case
                // the raw, near-zero vector appears in the log.
                Vector3d geometricDirection = source.position - body.position;
                if (geometricDirection.sqrMagnitude > 1.0e-6)
                {
                    geometricDirection.Normalize();
                }

                WritePlanetFocusLog(
                    "LIGHT_DIRECTION_CANDIDATE" +
                    " | Body=" + body.bodyName +
                    " | Name=HierarchyStar" +
                    " | Source=" + source.bodyName +
                    " | Direction=" + geometricDirection.ToString("R"));
            }

            // Unlike ResolveDaySideLight, this scan does not use IsKopernicusScaledStarLight. It
            // lists disabled and zero-intensity directional lights too, as long as their names
            // pass the filter.
            UnityEngine.Object[] allLights =
                UnityEngine.Object.FindObjectsOfType(typeof(Light));

            for (int i = 0; i < allLights.Length; i++)
            {
                Light light = allLights[i] as Light;
                // Only directional lights are candidates, since a single forward vector only
                // describes a whole-scene light direction for that light type.
                if (light == null || light.type != LightType.Directional || light.transform == null)
                {
                    continue;
                }

                string name = light.name != null ? light.name : "None";
                string lower = name.ToLowerInvariant();

                // The name is matched in lowercase against the listed fragments, and lights
                // matching none of them are not logged.
                if (!lower.Contains("sunlight") &&
                    !lower.Contains("sun") &&
                    !lower.Contains("kcalbeloh") &&
                    !lower.Contains("maelg") &&
                    !lower.Contains("aralc"))
                {
                    continue;
                }

                // Unity directional-light convention: the light component faces its
                // incoming direction. Therefore -transform.forward is the vector from
                // the illuminated body toward the emitting star.
                Vector3d candidateIncomingDirection = -(Vector3d)light.transform.forward;

                // As with the hierarchy candidate, a near-zero vector is logged without
                // normalizing, so the log still shows one line for each matching light.
                if (candidateIncomingDirection.sqrMagnitude > 1.0e-6)
                {
                    candidateIncomingDirection.Normalize();
                }

                WritePlanetFocusLog(
                    "LIGHT_DIRECTION_CANDIDATE" +
                    " | Body=" + body.bodyName +
                    " | Name=" + name +
                    " | Enabled=" + light.enabled +
                    " | Intensity=" + light.intensity +
                    " | Direction=" + candidateIncomingDirection.ToString("R"));
            }
        }


    }
}
