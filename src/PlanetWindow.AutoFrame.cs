/*
 * Moves and aims the map camera after a focus change, and also writes reflection-based diagnostics
 * about lights, stars and the camera type to the PlanetFocus log. ScheduleAutoFrameBody or
 * ScheduleAutoFrameVessel records a target and a due time. ProcessPendingAutoFrame sets the camera
 * distance when that time passes. A vessel frame then arms a stabilize pass, and a body frame arms
 * a day-side pass that can arm verification and retries. All of this state lives in shared pending
 * flags, bodies, serials and deadlines measured on Time.unscaledTime. The Process methods must
 * therefore be polled repeatedly, since each returns at once until its deadline passes, and
 * scroll-wheel input cancels the pending frame work.
 */
using System;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Builds a semicolon-separated dump of instance fields and readable non-indexed
        /// properties, public or not, whose lower-cased names contain any of ten substrings. A
        /// field named targetScale, for example, is kept because it contains "target". Returns
        /// "None" for a null instance or when nothing matches.
        /// </summary>
        private string ReadKopernicusStarMembers(object instance)
        {
            if (instance == null)
            {
                return "None";
            }

            var builder = new StringBuilder();
            var runtimeType = instance.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            foreach (var field in runtimeType.GetFields(flags))
            {
                var lowerName = field.Name.ToLowerInvariant();
                if (!lowerName.Contains("body") && !lowerName.Contains("light") && !lowerName.Contains("sun") && !lowerName.Contains("star") && !lowerName.Contains("source") && !lowerName.Contains("target") && !lowerName.Contains("flux") && !lowerName.Contains("lum") && !lowerName.Contains("intens") && !lowerName.Contains("current"))
                {
                    continue;
                }

                object value = null;
                // A getter or field read that throws is swallowed, so the member is still listed
                // as "=null" instead of aborting the whole dump.
                try
                {
                    value = field.GetValue(instance);
                }
                catch
                {
                }

                AppendRuntimeMember(builder, "F:" + field.Name, value);
            }

            foreach (var property in runtimeType.GetProperties(flags))
            {
                // Indexed properties cannot be read by GetValue with a null index list, and
                // write-only ones have nothing to read, so both are skipped.
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                var lowerName = property.Name.ToLowerInvariant();
                if (!lowerName.Contains("body") && !lowerName.Contains("light") && !lowerName.Contains("sun") && !lowerName.Contains("star") && !lowerName.Contains("source") && !lowerName.Contains("target") && !lowerName.Contains("flux") && !lowerName.Contains("lum") && !lowerName.Contains("intens") && !lowerName.Contains("current"))
                {
                    continue;
                }

                object value = null;
                try
                {
                    value = property.GetValue(instance, null);
                }
                catch
                {
                }

                AppendRuntimeMember(builder, "P:" + property.Name, value);
            }

            // A builder that is still empty means no member matched, and the caller then receives
            // the same "None" marker used for a null instance.
            return builder.Length > 0 ? builder.ToString() : "None";
        }

        /// <summary>
        /// Decides which star the scene's sun light most likely comes from, as seen from the given
        /// body, and logs every comparison. Each candidate star is turned into a unit vector from
        /// the body to the star, and its dot product with the incoming-light direction is taken;
        /// the largest dot wins. If no star passes the filter, BestStar stays "None", BestDot stays
        /// negative infinity, and the interpretation is NoReliableMatch.
        /// </summary>
        private void LogRuntimeLightCorrelation(CelestialBody body)
        {
            if (body == null)
            {
                return;
            }

            try
            {
                var sunLight = FindRuntimeSunLight();
                if (sunLight == null || sunLight.transform == null)
                {
                    WritePlanetFocusLog("RUNTIME_LIGHT_CORRELATION | Body=" + body.bodyName + " | SunLight=None");
                    return;
                }

                // A directional light shines along its forward axis, so the direction back toward
                // the source is the negated forward vector.
                var sunLightForward = (Vector3d)sunLight.transform.forward;
                var incomingDirection = -sunLightForward;
                // Normalization is skipped when the length is at most 0.001 (squared 1e-6), and
                // the near-zero vector then yields dots near zero for every star.
                if (incomingDirection.sqrMagnitude > 0.000001)
                {
                    incomingDirection.Normalize();
                }

                WritePlanetFocusLog("RUNTIME_LIGHT_VECTOR | Body=" + body.bodyName +
                    " | SunLightForward=" + sunLightForward.ToString("R") +
                    " | IncomingLight=" + incomingDirection.ToString("R") +
                    " | Intensity=" + sunLight.intensity +
                    " | Enabled=" + sunLight.enabled);

                var bestStarName = "None";
                var bestDot = double.NegativeInfinity;
                foreach (var star in bodies)
                {
                    // Skips the focused body itself, so focusing a star compares it only against
                    // the other stars. Black holes are excluded even if they classify as stars.
                    if (star == null || star == body || SpecialBodyDetector.IsBlackHole(star) || BodyClassifier.Classify(star) != BodyCategory.Star)
                    {
                        continue;
                    }

                    var bodyToStar = star.position - body.position;
                    // The distance is read before Normalize, because Normalize rewrites bodyToStar
                    // in place to unit length.
                    var distance = bodyToStar.magnitude;
                    if (bodyToStar.sqrMagnitude > 0.000001)
                    {
                        bodyToStar.Normalize();
                    }

                    var dot = Vector3d.Dot(incomingDirection, bodyToStar);

                    WritePlanetFocusLog("RUNTIME_LIGHT_STAR_COMPARE | Body=" + body.bodyName +
                        " | Star=" + star.bodyName +
                        " | Dot=" + dot +
                        " | Distance=" + distance +
                        " | BodyToStar=" + bodyToStar.ToString("R"));

                    if (dot > bestDot)
                    {
                        bestDot = dot;
                        bestStarName = star.bodyName;
                    }
                }

                // Bands for the best dot: 0.97 is StrongMatch, 0.85 is ProbableMatch, 0.6 is
                // WeakMatch, and 0.4 or less is NoReliableMatch.
                WritePlanetFocusLog("RUNTIME_LIGHT_CORRELATION | Body=" + body.bodyName +
                    " | BestStar=" + bestStarName +
                    " | BestDot=" + bestDot +
                    " | Interpretation=" + (bestDot >= 0.95 ? "StrongMatch" : bestDot >= 0.8 ? "ProbableMatch" : bestDot >= 0.5 ? "WeakMatch" : "NoReliableMatch"));
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | RUNTIME_LIGHT_CORRELATION | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first directional light named "SunLight", compared case-insensitively, as
        /// soon as it is seen. Otherwise it returns the first directional light whose name contains
        /// "sun". Non-directional lights are ignored. Returns null when there is no match or the
        /// search throws.
        /// </summary>
        private Light FindRuntimeSunLight()
        {
            try
            {
                var lights = UnityEngine.Object.FindObjectsOfType(typeof(Light));
                Light fallback = null;

                foreach (var item in lights)
                {
                    var light = item as Light;
                    if (light == null || light.type != LightType.Directional)
                    {
                        continue;
                    }

                    if (string.Equals(light.name, "SunLight", StringComparison.OrdinalIgnoreCase))
                    {
                        return light;
                    }

                    // Only the first name match is kept as fallback, so a later exact "SunLight"
                    // still wins, but a later partial match does not replace an earlier one.
                    if (fallback == null && light.name != null && light.name.ToLowerInvariant().Contains("sun"))
                    {
                        fallback = light;
                    }
                }

                return fallback;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Logs every type, in every loaded assembly, whose full name contains one of four
        /// light-related substrings, one log line per type.
        /// </summary>
        private void LogRuntimeLightTypeInventory()
        {
            try
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try
                    {
                        // GetTypes can throw for an assembly whose types fail to load; such an
                        // assembly is skipped entirely rather than partly listed.
                        types = assembly.GetTypes();
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var type in types)
                    {
                        if (type == null)
                        {
                            continue;
                        }

                        // Types without a FullName fall back to Name so the substring test always
                        // has a string.
                        var fullName = type.FullName ?? type.Name;
                        var lower = fullName.ToLowerInvariant();
                        if (!lower.Contains("lightemitter") && !lower.Contains("lightshifter") && !lower.Contains("starcomponent") && !lower.Contains("scaledlight"))
                        {
                            continue;
                        }

                        WritePlanetFocusLog("RUNTIME_LIGHT_TYPE | Assembly=" + assembly.GetName().Name + " | Type=" + fullName);
                    }
                }
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | RUNTIME_LIGHT_TYPE | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Logs the count of every Light object in the scene, then its name, state, type,
        /// intensity, range, transform and parent; the body is used only as a label in each line.
        /// </summary>
        private void LogUnityLightInventory(CelestialBody body)
        {
            try
            {
                var lights = UnityEngine.Object.FindObjectsOfType(typeof(Light));
                WritePlanetFocusLog("UNITY_LIGHT_COUNT | Body=" + body.bodyName + " | Count=" + lights.Length);

                foreach (var item in lights)
                {
                    var light = item as Light;
                    if (light == null)
                    {
                        continue;
                    }

                    // The transform and parent are each checked, so lights without a parent log
                    // "None" instead of throwing.
                    var parentName = light.transform != null && light.transform.parent != null ? light.transform.parent.name : "None";
                    WritePlanetFocusLog("UNITY_LIGHT | Body=" + body.bodyName +
                        " | Name=" + light.name +
                        " | Enabled=" + light.enabled +
                        " | Type=" + light.type +
                        " | Intensity=" + light.intensity +
                        " | Range=" + light.range +
                        " | Position=" + (light.transform != null ? light.transform.position.ToString("R") : "None") +
                        " | Forward=" + (light.transform != null ? light.transform.forward.ToString("R") : "None") +
                        " | Parent=" + parentName);
                }
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | UNITY_LIGHT | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// For each non-black-hole star that has a scaled body, logs the components on that scaled
        /// body whose type names contain "light", "star" or "sun", together with their matching
        /// members. Each star has its own try, so one failing star does not stop the others. The
        /// focused body only labels the lines.
        /// </summary>
        private void LogStarRuntimeComponents(CelestialBody focusedBody)
        {
            foreach (var body in bodies)
            {
                if (body == null || SpecialBodyDetector.IsBlackHole(body) || BodyClassifier.Classify(body) != BodyCategory.Star || body.scaledBody == null)
                {
                    continue;
                }

                try
                {
                    foreach (var component in body.scaledBody.GetComponents<Component>())
                    {
                        if (component == null)
                        {
                            continue;
                        }

                        var runtimeType = component.GetType();
                        var fullName = runtimeType.FullName ?? runtimeType.Name;
                        var lower = fullName.ToLowerInvariant();
                        if (!lower.Contains("light") && !lower.Contains("star") && !lower.Contains("sun"))
                        {
                            continue;
                        }

                        WritePlanetFocusLog("STAR_RUNTIME_COMPONENT | FocusBody=" + focusedBody.bodyName +
                            " | Star=" + body.bodyName +
                            " | Component=" + fullName +
                            " | Members=" + ReadInterestingRuntimeMembers(component));
                    }
                }
                catch (Exception ex)
                {
                    WritePlanetFocusLog("ERROR | STAR_RUNTIME_COMPONENT | Star=" + body.bodyName + " | " + ex.GetType().Name + " | " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same reflection dump as ReadKopernicusStarMembers, but with a narrower filter of six
        /// name substrings ("body", "sun", "light", "source", "target", "star"), so fewer members
        /// are listed per component.
        /// </summary>
        private string ReadInterestingRuntimeMembers(object instance)
        {
            if (instance == null)
            {
                return "None";
            }

            var builder = new StringBuilder();
            var runtimeType = instance.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            foreach (var field in runtimeType.GetFields(flags))
            {
                var lowerName = field.Name.ToLowerInvariant();
                if (!lowerName.Contains("body") && !lowerName.Contains("sun") && !lowerName.Contains("light") && !lowerName.Contains("source") && !lowerName.Contains("target") && !lowerName.Contains("star"))
                {
                    continue;
                }

                object value = null;
                try
                {
                    value = field.GetValue(instance);
                }
                catch
                {
                }

                AppendRuntimeMember(builder, "F:" + field.Name, value);
            }

            foreach (var property in runtimeType.GetProperties(flags))
            {
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                var lowerName = property.Name.ToLowerInvariant();
                if (!lowerName.Contains("body") && !lowerName.Contains("sun") && !lowerName.Contains("light") && !lowerName.Contains("source") && !lowerName.Contains("target") && !lowerName.Contains("star"))
                {
                    continue;
                }

                object value = null;
                try
                {
                    value = property.GetValue(instance, null);
                }
                catch
                {
                }

                AppendRuntimeMember(builder, "P:" + property.Name, value);
            }

            return builder.Length > 0 ? builder.ToString() : "None";
        }

        /// <summary>
        /// Appends one "name=value" entry, with a ";" separator before every entry but the first,
        /// e.g. "F:sun=CelestialBody:X;P:light=Light:SunLight". A CelestialBody is shown by its
        /// bodyName and another Unity object as TypeName:objectName. Anything else uses ToString.
        /// </summary>
        private void AppendRuntimeMember(StringBuilder builder, string name, object value)
        {
            if (builder.Length > 0)
            {
                builder.Append(";");
            }

            builder.Append(name);
            builder.Append("=");

            if (value == null)
            {
                builder.Append("null");
                return;
            }

            // The CelestialBody case comes before the general Unity object case so that bodies
            // print their bodyName rather than the TypeName:name form.
            var body = value as CelestialBody;
            if (body != null)
            {
                builder.Append("CelestialBody:" + body.bodyName);
                return;
            }

            // Unity's overloaded null comparison treats a destroyed object as null here, so a
            // destroyed object falls through to plain ToString.
            var unityObject = value as UnityEngine.Object;
            if (unityObject != null)
            {
                builder.Append(value.GetType().Name + ":" + unityObject.name);
                return;
            }

            builder.Append(value.ToString());
        }

        /// <summary>
        /// Logs, as one comma-separated string, the camera type's instance fields, properties and
        /// methods whose names suggest rotation, pitch, heading, angle or pivot. Method names may
        /// additionally contain "camera". Properties also report whether they are writable.
        /// </summary>
        private void LogPlanetariumCameraApi(PlanetariumCamera camera)
        {
            if (camera == null)
            {
                return;
            }

            try
            {
                var type = camera.GetType();
                var candidates = string.Empty;
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                foreach (var field in type.GetFields(flags))
                {
                    var lower = field.Name.ToLowerInvariant();
                    if (!lower.Contains("rot") && !lower.Contains("pitch") && !lower.Contains("head") && !lower.Contains("angle") && !lower.Contains("pivot"))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(candidates))
                    {
                        candidates += ",";
                    }

                    candidates += "F:" + field.Name + ":" + field.FieldType.Name;
                }

                foreach (var property in type.GetProperties(flags))
                {
                    var lower = property.Name.ToLowerInvariant();
                    if (!lower.Contains("rot") && !lower.Contains("pitch") && !lower.Contains("head") && !lower.Contains("angle") && !lower.Contains("pivot"))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(candidates))
                    {
                        candidates += ",";
                    }

                    candidates += "P:" + property.Name + ":" + property.PropertyType.Name + ":W=" + property.CanWrite;
                }

                // GetMethods also returns property accessors and every overload, so a rotation
                // property can show up again as get_/set_ methods and a method name can repeat.
                foreach (var method in type.GetMethods(flags))
                {
                    var lower = method.Name.ToLowerInvariant();
                    if (!lower.Contains("rot") && !lower.Contains("pitch") && !lower.Contains("head") && !lower.Contains("angle") && !lower.Contains("pivot") && !lower.Contains("camera"))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(candidates))
                    {
                        candidates += ",";
                    }

                    candidates += "M:" + method.Name;
                }

                WritePlanetFocusLog("DAY_SIDE_CAMERA_API | RuntimeType=" + type.FullName + " | Members=" + candidates);
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | DAY_SIDE_CAMERA_API | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Arms a body frame and clears any pending vessel frame, so the two are mutually
        /// exclusive; a second call replaces the target and restarts the AutoFrameDelay wait.
        /// </summary>
        private void ScheduleAutoFrameBody(CelestialBody body)
        {
            if (body == null)
            {
                return;
            }

            pendingAutoFrameBody = body;
            pendingAutoFrameVessel = false;
            // Deadlines use unscaled time so that pausing or changing the time scale does not
            // stretch the delay.
            autoFrameAt = Time.unscaledTime + AutoFrameDelay;
        }

        /// <summary>
        /// Arms a vessel frame and clears any pending body frame, with the same AutoFrameDelay wait
        /// measured on unscaled time.
        /// </summary>
        private void ScheduleAutoFrameVessel()
        {
            pendingAutoFrameBody = null;
            pendingAutoFrameVessel = true;
            autoFrameAt = Time.unscaledTime + AutoFrameDelay;
        }

        /// <summary>
        /// Applies a pending body or vessel frame once its deadline passes. It clamps the wanted
        /// distance into the camera's limits and then arms the follow-up pass: stabilize for a
        /// vessel, day-side orientation for a body.
        /// </summary>
        private void ProcessPendingAutoFrame()
        {
            // Any scroll input counts as the user taking over, so it drops the pending frame,
            // stabilize and the three return/verify flags. The day-side flags are left unchanged.
            if (Mathf.Abs(Input.GetAxis("Mouse ScrollWheel")) > 0.0001f) { pendingAutoFrameBody = null; pendingAutoFrameVessel = false; pendingAutoFrameStabilize = false; vesselReturnSafetyPending = false; vesselSurfaceVerifyPending = false; orbitingReturnVerifyPending = false; return; }
            if ((!pendingAutoFrameVessel && pendingAutoFrameBody == null) || Time.unscaledTime < autoFrameAt)
            {
                return;
            }

            var body = pendingAutoFrameBody;
            var frameVessel = pendingAutoFrameVessel;
            // The pending state is cleared before the try, so each scheduled frame runs at most
            // once, even if the camera is missing or an exception is thrown.
            pendingAutoFrameBody = null;
            pendingAutoFrameVessel = false;

            try
            {
                var camera = MapView.MapCamera;
                if (camera == null)
                {
                    return;
                }

                var minDistance = camera.minDistance;
                var maxDistance = camera.maxDistance;
                // Zero, negative or inverted camera limits would make the clamp meaningless, so
                // the frame is abandoned and only logged.
                if (minDistance <= 0f || maxDistance <= 0f || maxDistance < minDistance)
                {
                    WritePlanetFocusLog("AUTO_FRAME | Skipped=InvalidLimits | Min=" + minDistance + " | Max=" + maxDistance);
                    return;
                }

                // The factor is always computed for the log, but it only sets the distance in the
                // non-adaptive branch, which covers vessels, black holes, wormholes and a null
                // body.
                var factor = frameVessel ? AutoFrameVesselFactor : GetAutoFrameFactor(body);
                var useRadiusAdaptive = !frameVessel && body != null && !SpecialBodyDetector.IsBlackHole(body) && !SpecialBodyDetector.IsWormhole(body);
                float desired;
                if (useRadiusAdaptive)
                {
                    // For ordinary bodies, the distance scales with the radius divided by
                    // AutoFrameRadiusDivisor, and AutoFrameSmallBodyMinDistance acts as a floor so
                    // small bodies are not framed too closely.
                    desired = Mathf.Max((float)(body.Radius / AutoFrameRadiusDivisor), AutoFrameSmallBodyMinDistance);
                }
                else
                {
                    desired = minDistance * factor;
                }

                // Keeps the target 5% inside both limits. With min 10 and max 1000, the band is
                // 10.5 to 950, so a desired 5 becomes 10.5.
                var guardedMin = minDistance * 1.05f;
                var guardedMax = maxDistance * 0.95f;
                // The band inverts when max/min is below about 1.105. For example, min 100 and max
                // 104 give 105 > 98.8, and the raw limits are then used instead.
                if (guardedMax < guardedMin)
                {
                    guardedMin = minDistance;
                    guardedMax = maxDistance;
                }

                desired = Mathf.Clamp(desired, guardedMin, guardedMax);
                var before = camera.Distance;
                camera.SetDistance(desired);

                // A vessel frame is re-applied 0.3 s later by ProcessPendingAutoFrameStabilize,
                // using the same desired distance.
                if (frameVessel)
                {
                    pendingAutoFrameStabilize = true;
                    autoFrameStabilizeAt = Time.unscaledTime + 0.3f;
                    autoFrameStabilizeDistance = desired;
                    autoFrameStabilizeName = "Vessel";
                    WritePlanetFocusLog("AUTO_FRAME_STABILIZE_SCHEDULE | Vessel | Delay=0.30 | Desired=" + desired);
                }

                WritePlanetFocusLog("AUTO_FRAME | " + (frameVessel ? "Vessel" : body != null ? body.bodyName : "Body") +
                    " | Mode=" + (useRadiusAdaptive ? "RadiusAdaptive" : "SpecialOrVessel") +
                    " | Factor=" + factor +
                    (useRadiusAdaptive ? " | RadiusDivisor=" + AutoFrameRadiusDivisor + " | SmallBodyFloor=" + AutoFrameSmallBodyMinDistance : string.Empty) +
                    " | Min=" + minDistance +
                    " | Max=" + maxDistance +
                    " | Before=" + before +
                    " | Desired=" + desired +
                    (body != null ? " | Radius=" + body.Radius + " | NaturalKspDistance=" + (body.Radius / AutoFrameNaturalRadiusDivisor) : string.Empty));

                // A body frame hands over to the day-side pass 0.95 s later, giving the camera
                // time to settle first.
                if (!frameVessel && body != null)
                {
                    postAutoFrameDaySideBody = body;
                    postAutoFrameDaySidePending = true;
                    postAutoFrameDaySideAt = Time.unscaledTime + 0.95f;
                    WritePlanetFocusLog("DAY_SIDE_POST_AUTOFRAME_SCHEDULE | Body=" + body.bodyName + " | Delay=0.95 | Mode=SettledFirst | Distance=" + camera.Distance);
                }
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | AUTO_FRAME | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Fires the scheduled day-side orientation once. If that pass did not arm settle
        /// verification for the same body, it schedules a revalidation 0.7 s later, tied to the
        /// current focus serial.
        /// </summary>
        private void ProcessPendingPostAutoFrameDaySide()
        {
            if (!postAutoFrameDaySidePending || Time.unscaledTime < postAutoFrameDaySideAt)
            {
                return;
            }

            var body = postAutoFrameDaySideBody;
            postAutoFrameDaySidePending = false;
            postAutoFrameDaySideBody = null;

            if (body == null || !MapView.MapIsEnabled)
            {
                return;
            }

            try
            {
                var camera = MapView.MapCamera;
                WritePlanetFocusLog("DAY_SIDE_POST_AUTOFRAME_FIRE | Body=" + body.bodyName + " | CameraTarget=" + (camera != null && camera.target != null ? camera.target.name : "None") + " | Distance=" + (camera != null ? camera.Distance.ToString() : "None"));
                // Verify state is cleared before ApplyDaySideCameraOrientation, so afterwards a
                // pending verify for this body can only have been armed by that call.
                daySideVerifyPending = false;
                daySideVerifyBody = null;
                daySideVerifyDesiredDirection = Vector3.zero;
                ApplyDaySideCameraOrientation(body);

                if (!daySideVerifyPending || daySideVerifyBody != body)
                {
                    daySideRetryBody = body;
                    daySideRetryPending = true;
                    daySideRetrySerial = daySideFocusSerial;
                    daySideRetryAt = Time.unscaledTime + 0.7f;
                    WritePlanetFocusLog("DAY_SIDE_REVALIDATE_SCHEDULE | Body=" + body.bodyName + " | Delay=0.70 | Reason=FirstPassNotVerifiable | FocusSerial=" + daySideRetrySerial);
                }
                else
                {
                    WritePlanetFocusLog("DAY_SIDE_REVALIDATE_NOT_NEEDED | Body=" + body.bodyName + " | Reason=FirstPassVerificationArmed | FocusSerial=" + daySideFocusSerial);
                }
            }
            catch (Exception ex)
            {
                // The body is known to be non-null here, because a null body returned before the
                // try.
                WritePlanetFocusLog("ERROR | DAY_SIDE_POST_AUTOFRAME_FIRE | Body=" + body.bodyName + " | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Re-runs the day-side orientation once its retry deadline passes. It is skipped if the
        /// focus serial has moved on, another body is now selected, or the camera target's name no
        /// longer equals the body's name.
        /// </summary>
        private void ProcessPendingDaySideRetry()
        {
            if (!daySideRetryPending || Time.unscaledTime < daySideRetryAt)
            {
                return;
            }

            var body = daySideRetryBody;
            var scheduledSerial = daySideRetrySerial;
            daySideRetryPending = false;
            daySideRetryBody = null;

            if (body == null || !MapView.MapIsEnabled)
            {
                return;
            }

            // The serial guard cancels retries from an earlier focus, even when the same body has
            // been selected again since then.
            if (scheduledSerial != daySideFocusSerial || selectedBody != body)
            {
                WritePlanetFocusLog("DAY_SIDE_REVALIDATE_SKIP | Body=" + body.bodyName +
                    " | Reason=FocusChanged | ScheduledSerial=" + scheduledSerial +
                    " | CurrentSerial=" + daySideFocusSerial +
                    " | Selected=" + (selectedBody != null ? selectedBody.bodyName : "None"));
                return;
            }

            try
            {
                var camera = MapView.MapCamera;
                if (camera == null || camera.target == null || camera.target.name != body.bodyName)
                {
                    WritePlanetFocusLog("DAY_SIDE_REVALIDATE_SKIP | Body=" + body.bodyName + " | Reason=CameraTargetChanged | CameraTarget=" + (camera != null && camera.target != null ? camera.target.name : "None"));
                    return;
                }

                WritePlanetFocusLog("DAY_SIDE_REVALIDATE_FIRE | Body=" + body.bodyName + " | FocusSerial=" + scheduledSerial + " | CameraTarget=" + camera.target.name + " | Distance=" + camera.Distance);
                ApplyDaySideCameraOrientation(body);
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | DAY_SIDE_REVALIDATE_FIRE | Body=" + (body != null ? body.bodyName : "None") + " | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Checks, after the orientation pass, how far the camera's actual orbit direction (camera
        /// position minus pivot, normalized) is from the stored desired direction. It logs the dot
        /// product and may schedule one retry.
        /// </summary>
        private void ProcessPendingDaySideVerification()
        {
            if (!daySideVerifyPending || Time.unscaledTime < daySideVerifyAt)
            {
                return;
            }

            var body = daySideVerifyBody;
            var desiredDirection = daySideVerifyDesiredDirection;
            daySideVerifyPending = false;
            daySideVerifyBody = null;
            daySideVerifyDesiredDirection = Vector3.zero;

            if (body == null || !MapView.MapIsEnabled)
            {
                return;
            }

            try
            {
                var camera = MapView.MapCamera;
                var pivot = GetPlanetariumCameraPivot(camera);
                // A missing camera, transform or pivot, or a zero desired direction, makes the
                // comparison meaningless, so it is logged as Valid=False.
                if (camera == null || camera.transform == null || pivot == null || desiredDirection.sqrMagnitude < 0.000001f)
                {
                    WritePlanetFocusLog("DAY_SIDE_CAMERA_SETTLE_VERIFY | Body=" + body.bodyName + " | Valid=False");
                    return;
                }

                desiredDirection.Normalize();
                var actual = camera.transform.position - pivot.position;
                if (actual.sqrMagnitude < 0.000001f)
                {
                    WritePlanetFocusLog("DAY_SIDE_CAMERA_SETTLE_VERIFY | Body=" + body.bodyName + " | Valid=False | Reason=OrbitVectorZero");
                    return;
                }

                actual.Normalize();
                var dot = Vector3.Dot(actual, desiredDirection);
                LogPlanetariumCameraInternalState(camera, body, "Settle045_InternalState");
                WritePlanetFocusLog("DAY_SIDE_CAMERA_SETTLE_VERIFY | Body=" + body.bodyName +
                    " | Valid=True" +
                    " | Dot=" + dot +
                    " | Desired=" + desiredDirection.ToString("R") +
                    " | Actual=" + actual.ToString("R") +
                    " | CameraTarget=" + (camera.target != null ? camera.target.name : "None") +
                    " | Distance=" + camera.Distance +
                    " | Result=" + (dot >= 0.98f ? "StillCentered" : dot >= 0.75f ? "DriftedButDaySide" : dot >= 0.25f ? "DriftedPartial" : "OverwrittenOrWrong"));
                // A retry is scheduled only when the result is below StillCentered, the body is
                // still selected and targeted, and no retry is already pending, so retries do not
                // stack.
                if (dot < 0.98f && selectedBody == body && camera.target != null && camera.target.name == body.bodyName && !daySideRetryPending)
                {
                    daySideRetryBody = body;
                    daySideRetryPending = true;
                    daySideRetrySerial = daySideFocusSerial;
                    daySideRetryAt = Time.unscaledTime + 0.55f;
                    WritePlanetFocusLog("DAY_SIDE_REVALIDATE_SCHEDULE | Body=" + body.bodyName + " | Delay=0.55 | Reason=SettleVerifyFailed | Dot=" + dot + " | FocusSerial=" + daySideRetrySerial);
                }
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | DAY_SIDE_CAMERA_SETTLE_VERIFY | Body=" + (body != null ? body.bodyName : "None") + " | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Re-applies the stored vessel-frame distance after a short delay, clamped to the current
        /// limits. A scroll cancels it, and the vessel case is skipped if the camera target no
        /// longer matches the active vessel's name.
        /// </summary>
        private void ProcessPendingAutoFrameStabilize()
        {
            if (Mathf.Abs(Input.GetAxis("Mouse ScrollWheel")) > 0.0001f) { pendingAutoFrameStabilize = false; return; }
            if (!pendingAutoFrameStabilize || Time.unscaledTime < autoFrameStabilizeAt)
            {
                return;
            }

            // Cleared before the work, so the stabilize runs once even when it is skipped or
            // throws.
            pendingAutoFrameStabilize = false;

            try
            {
                var camera = MapView.MapCamera;
                if (camera == null || !MapView.MapIsEnabled)
                {
                    return;
                }

                if (string.Equals(autoFrameStabilizeName, "Vessel", StringComparison.OrdinalIgnoreCase))
                {
                    var vessel = FlightGlobals.ActiveVessel;
                    if (vessel == null || camera.target == null || !string.Equals(camera.target.name, vessel.vesselName, StringComparison.OrdinalIgnoreCase))
                    {
                        WritePlanetFocusLog("AUTO_FRAME_STABILIZE | Vessel | Skipped=TargetChanged | Target=" + (camera.target != null ? camera.target.name : "None") + " | ActiveVessel=" + (vessel != null ? vessel.vesselName : "None"));
                        return;
                    }
                }

                var before = camera.Distance;
                // The clamp uses the camera's current limits, with the same 5% margins, rather
                // than the values saved when the frame was scheduled.
                var desired = Mathf.Clamp(autoFrameStabilizeDistance, camera.minDistance * 1.05f, camera.maxDistance * 0.95f);
                camera.SetDistance(desired);

                WritePlanetFocusLog("AUTO_FRAME_STABILIZE | " + autoFrameStabilizeName +
                    " | Before=" + before +
                    " | Desired=" + desired +
                    " | After=" + camera.Distance +
                    " | Min=" + camera.minDistance +
                    " | Max=" + camera.maxDistance);
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | AUTO_FRAME_STABILIZE | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the distance multiplier in priority order: black hole, then wormhole, then star,
        /// then the ordinary body factor. A null body gets the ordinary factor.
        /// </summary>
        private float GetAutoFrameFactor(CelestialBody body)
        {
            if (body == null)
            {
                return AutoFrameBodyFactor;
            }

            if (SpecialBodyDetector.IsBlackHole(body))
            {
                return AutoFrameBlackHoleFactor;
            }

            if (SpecialBodyDetector.IsWormhole(body))
            {
                return AutoFrameWormholeFactor;
            }

            if (BodyClassifier.Classify(body) == BodyCategory.Star)
            {
                return AutoFrameStarFactor;
            }

            return AutoFrameBodyFactor;
        }

        /// <summary>
        /// Reports whether the mouse is over the main window, the legend popup while it is open, or
        /// the explorer popup while it is open and settings are closed.
        /// </summary>
        private bool IsMouseOverPlanetFocusUi()
        {
            var mouse = GetLogicalGuiMousePosition();
            if (windowRect.Contains(mouse))
            {
                return true;
            }

            if (legendOpen)
            {
                if (GetLegendPopupRect().Contains(mouse))
                {
                    return true;
                }
            }

            // With settings open, the explorer rect is not tested, so the mouse over that area
            // does not count as over the UI.
            if (explorerOpen && !settingsOpen)
            {
                if (GetExplorerPopupRect().Contains(mouse))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
