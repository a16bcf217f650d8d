/*
 * Turns the map-view PlanetariumCamera so the focused body is seen from the side a resolved light
 * direction points to. It also writes diagnostics about the scene's directional star lights and
 * about star-related components found by type name. ApplyDaySideCameraOrientation resolves a
 * direction and builds a target rotation from that direction's heading plus
 * ContextFocusPitchDegrees. ApplyPlanetariumCameraRotationState then writes that rotation into
 * non-public fields of the camera and of MapView through reflection; the pivot transform itself is
 * not assigned. After a successful write the previous distance is restored, the internal state is
 * logged, and a target direction with a deadline 0.45 seconds of unscaled time ahead is stored in
 * the daySideVerify fields. Every logging helper catches its own exceptions, so a failure there
 * costs a log line and never the caller.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow : MonoBehaviour
    {
        /// <summary>
        /// Real DAY_SIDE MapView camera behavior.
        /// This uses a deterministic PlanetariumCamera internal-state write, followed by a delayed
        /// verification. A +26 degree oblique context can require multiple native updates to settle, so the
        /// final relation is checked after a short window instead of judging it only immediately.
        /// </summary>
        private void ApplyDaySideCameraOrientation(CelestialBody body)
        {
            // A null body exits before any logging, because every log line below reads
            // body.bodyName.
            if (body == null)
            {
                return;
            }

            string bodyType = GetEffectiveBodyType(body);
            // Support is decided by the string from GetEffectiveBodyType. These four type strings
            // are turned away with a logged reason, and any other string, including an
            // unrecognised one, goes on to light resolution.
            if (bodyType == "Star" || bodyType == "BlackHole" || bodyType == "Wormhole" || bodyType == "TechnicalBody")
            {
                WritePlanetFocusLog("DAY_SIDE_CAMERA_APPLY | Body=" + body.bodyName + " | Applied=False | Reason=UnsupportedBodyType | Type=" + bodyType);
                return;
            }

            // ResolveDaySideLight supplies the direction, source name, method and confidence that
            // every later check and log line uses.
            DaySideLightResolution resolution = ResolveDaySideLight(body);
            // The threshold is on the squared length, so 0.000001 corresponds to a vector about
            // 0.001 long.
            if (!resolution.Valid || resolution.IncomingDirection.sqrMagnitude <= 0.000001)
            {
                WritePlanetFocusLog("DAY_SIDE_CAMERA_APPLY | Body=" + body.bodyName + " | Applied=False | Reason=NoReliableSource | Method=" + resolution.Method + " | Confidence=" + resolution.Confidence);
                return;
            }

            // Low-confidence Scaledspace/star-object candidates are useful for diagnostics but are not safe enough
            // for a user-visible camera rotation. Keep real camera changes limited to confirmed/listed sun data or
            // validated directional probe results instead of forcing a random object into the focus direction.
            if (resolution.Confidence == "Low" || resolution.Confidence == "None")
            {
                // The two strings are compared exactly and case-sensitively, so only these
                // spellings are rejected; every other confidence value reaches the camera write.
                WritePlanetFocusLog("DAY_SIDE_CAMERA_APPLY | Body=" + body.bodyName + " | Applied=False | Reason=ConfidenceTooLow | Source=" + resolution.SourceName + " | Confidence=" + resolution.Confidence);
                return;
            }

            // All camera work runs inside one try. An exception ends the attempt with a single
            // ERROR line and leaves in place any fields already written by then.
            try
            {
                // MapView.MapCamera is read fresh on each call. A null camera or camera transform
                // stops the attempt with a CameraUnavailable line.
                PlanetariumCamera camera = MapView.MapCamera;
                if (camera == null || camera.transform == null)
                {
                    WritePlanetFocusLog("DAY_SIDE_CAMERA_APPLY | Body=" + body.bodyName + " | Applied=False | Reason=CameraUnavailable");
                    return;
                }

                // The pivot is found through reflection, first a pivot field and then a GetPivot
                // method. Without it there is no centre to measure the current view direction
                // from.
                Transform cameraPivot = GetPlanetariumCameraPivot(camera);
                if (cameraPivot == null)
                {
                    WritePlanetFocusLog("DAY_SIDE_CAMERA_APPLY | Body=" + body.bodyName + " | Applied=False | Reason=PivotUnavailable");
                    return;
                }

                Vector3 incomingDirection = resolution.IncomingDirection;
                // This second check on the float copy returns without writing a log line.
                if (incomingDirection.sqrMagnitude < 0.000001f)
                {
                    return;
                }

                // Normalizing turns the dot product below into a plain cosine, so 1 means the
                // camera already lies along incomingDirection from the pivot.
                incomingDirection.Normalize();

                // The current camera direction relative to the pivot is the starting point for the desired rotation.
                Vector3 orbitToCamera = camera.transform.position - cameraPivot.position;
                // When the camera sits on the pivot, the offset vector has no direction. One is
                // recovered from the view axis instead: a camera looking at the pivot lies along
                // its own negative forward.
                if (orbitToCamera.sqrMagnitude < 0.000001f)
                {
                    Vector3 viewingDirection = -camera.transform.forward;
                    if (viewingDirection.sqrMagnitude < 0.000001f)
                    {
                        WritePlanetFocusLog("DAY_SIDE_CAMERA_APPLY | Body=" + body.bodyName + " | Applied=False | Reason=CameraOrbitVectorZeroAndRotationFallbackZero");
                        return;
                    }

                    orbitToCamera = viewingDirection.normalized;
                    // The fallback is logged with both the forward vector and the recovered
                    // direction so the substitution can be seen in the log.
                    WritePlanetFocusLog("DAY_SIDE_CAMERA_ORBIT_FALLBACK | Body=" + body.bodyName + " | Reason=CameraOrbitVectorZero | Method=NegativeCameraForward | CameraForward=" + camera.transform.forward.ToString() + " | RecoveredBodyToCamera=" + orbitToCamera.ToString());
                }
                else
                {
                    orbitToCamera.Normalize();
                }

                // This is the cosine between the current and target directions before any write,
                // logged as ImmediateDot and BeforeDot. For example, 0 means the camera is 90
                // degrees away from the target and -1 means it is on the opposite side.
                float directionDotBefore = Vector3.Dot(orbitToCamera, incomingDirection);
                Quaternion beforePivotRotation = cameraPivot.rotation;
                // The distance is captured before the write and set again afterwards, so the zoom
                // after the write matches the zoom before it.
                float preservedDistance = camera.Distance;

                // Rotate the current camera direction onto the incoming sunlight direction, then keep only its
                // heading and apply the +26 degree context pitch.
                Quaternion sunFacingPivotRotation = Quaternion.FromToRotation(orbitToCamera, incomingDirection) * beforePivotRotation;
                // Only the Y Euler angle of the combined rotation is kept. Pitch is replaced by
                // ContextFocusPitchDegrees and roll by zero. For example, a combined rotation with
                // Euler (10, 140, 5) becomes (ContextFocusPitchDegrees, 140, 0), a level-horizon
                // view whose heading follows the light.
                Quaternion desiredRotation = Quaternion.Euler(ContextFocusPitchDegrees, sunFacingPivotRotation.eulerAngles.y, 0f);
                // Vector3.back rotated by the desired rotation is taken as the expected
                // pivot-to-camera direction. It is stored for the delayed check and logged as
                // DesiredObliqueDirection.
                Vector3 desiredObliqueDirection = desiredRotation * Vector3.back;
                if (desiredObliqueDirection.sqrMagnitude > 0.000001f)
                {
                    desiredObliqueDirection.Normalize();
                }
                else
                {
                    // Rotating a unit vector keeps its length, so this branch is a guard only; it
                    // stores the unpitched incoming direction instead.
                    desiredObliqueDirection = incomingDirection;
                }

                string writeSummary;
                // False means the camPitch write or both heading stores were unavailable, or the
                // write threw. The summary of attempted writes is logged in either case.
                if (!ApplyPlanetariumCameraRotationState(camera, desiredRotation, out writeSummary))
                {
                    WritePlanetFocusLog("DAY_SIDE_CAMERA_APPLY | Body=" + body.bodyName + " | Applied=False | Reason=InternalRotationStateUnavailable | DesiredPivotRotation=" + desiredRotation.eulerAngles.ToString("R") + " | Writes=" + writeSummary);
                    return;
                }

                // SetDistance re-applies the distance read before the reflection writes.
                camera.SetDistance(preservedDistance);
                // The raw internal fields are logged right after the write, before any further
                // frame runs.
                LogPlanetariumCameraInternalState(camera, body, "AfterInternalStateApply");

                // A single frame right after the write may still be in transition. Verify after several
                // native updates.
                daySideVerifyBody = body;
                daySideVerifyDesiredDirection = desiredObliqueDirection;
                daySideVerifyPending = true;
                // Time.unscaledTime ignores Time.timeScale, so the 0.45 s window keeps the same
                // length under pause or time warp.
                daySideVerifyAt = Time.unscaledTime + 0.45f;
                WritePlanetFocusLog("DAY_SIDE_CAMERA_SETTLE_SCHEDULE | Body=" + body.bodyName + " | Delay=0.45 | ImmediateDot=" + directionDotBefore.ToString());
                // PivotTransformWritten=False records that the pivot transform is never assigned
                // here. PivotRotationAfterWrite shows whatever the transform holds right after the
                // field writes.
                WritePlanetFocusLog("DAY_SIDE_CAMERA_APPLY | Body=" + body.bodyName +
                    " | Applied=True | Strategy=PlanetariumCameraInternalRotationState" +
                    " | Source=" + resolution.SourceName +
                    " | Method=" + resolution.Method +
                    " | Confidence=" + resolution.Confidence +
                    " | DesiredCameraDirection=" + incomingDirection.ToString("R") +
                    " | DesiredObliqueDirection=" + desiredObliqueDirection.ToString("R") +
                    " | ContextPitchDeg=" + ContextFocusPitchDegrees.ToString() +
                    " | BeforeCameraDirection=" + orbitToCamera.ToString("R") +
                    " | BeforeDot=" + directionDotBefore.ToString() +
                    " | BeforePivotRotation=" + beforePivotRotation.eulerAngles.ToString("R") +
                    " | DesiredPivotRotation=" + desiredRotation.eulerAngles.ToString("R") +
                    " | PivotRotationAfterWrite=" + cameraPivot.rotation.eulerAngles.ToString("R") +
                    " | PivotTransformWritten=False" +
                    " | Writes=" + writeSummary +
                    " | Distance=" + camera.Distance.ToString() +
                    " | Target=" + (camera.target != null ? camera.target.name : "None"));
            }
            catch (Exception ex)
            {
                // Earlier reflection writes and the pending fields stay as they were at the moment
                // of the throw.
                WritePlanetFocusLog("ERROR | DAY_SIDE_CAMERA_APPLY | Body=" + body.bodyName + " | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        private bool ApplyPlanetariumCameraRotationState(PlanetariumCamera camera, Quaternion desiredRotation, out string summary)
        {
            // The summary starts as "None" so the out value is set even when the camera is null
            // and the method returns false at once.
            summary = "None";
            if (camera == null)
            {
                return false;
            }

            try
            {
                Type type = camera.GetType();
                // Instance, public and non-public flags let GetField reach private fields. Each
                // field's exact type is checked before reading or writing, so a renamed or retyped
                // field shows as <missing> instead of causing an invalid cast.
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                Vector3 desiredEuler = desiredRotation.eulerAngles;
                // eulerAngles reports X in the range 0..360, so angles above 180 are folded to
                // negative values. A stored 334 becomes -26 degrees and then about -0.4538
                // radians.
                float pitch = desiredEuler.x;
                if (pitch > 180f)
                {
                    pitch -= 360f;
                }

                // Yaw keeps its 0..360 range here; it is folded later through DeltaAngle.
                float yaw = desiredEuler.y;
                float pitchRad = pitch * Mathf.Deg2Rad;

                StringBuilder sb = new StringBuilder();
                bool wroteCameraHeading = false;
                bool wroteQuaternionState = false;
                bool wrotePitch = false;

                FieldInfo camHdgField = type.GetField("camHdg", flags);
                FieldInfo endRotField = type.GetField("endRot", flags);
                FieldInfo testRotField = type.GetField("testRot", flags);
                FieldInfo camPitchField = type.GetField("camPitch", flags);
                FieldInfo targetHeadingField = type.GetField("targetHeading", flags);
                FieldInfo endHeadingField = type.GetField("endHeading", flags);

                // camHdg is treated as radians, since it is converted with Rad2Deg below. A
                // missing or non-float field counts as 0.
                float currentCamHdg = camHdgField != null && camHdgField.FieldType == typeof(float)
                    ? (float)camHdgField.GetValue(camera)
                    : 0f;

                Transform currentPivot = GetPlanetariumCameraPivot(camera);
                // The current end yaw defaults to the pivot transform's yaw. When an endRot field
                // exists, its yaw replaces that default, so endRot takes priority.
                float currentEndYaw = currentPivot != null ? currentPivot.rotation.eulerAngles.y : 0f;
                if (endRotField != null && endRotField.FieldType == typeof(Quaternion))
                {
                    currentEndYaw = ((Quaternion)endRotField.GetValue(camera)).eulerAngles.y;
                }

                // camHdg receives the desired yaw compensated by the current offset between camHdg and endRot;
                // endRot and testRot receive a heading-only rotation at the desired yaw.
                float currentCamHdgDeg = currentCamHdg * Mathf.Rad2Deg;
                // Worked example: camHdg 0.5 rad is about 28.65 degrees; with an endRot yaw of
                // 100, the offset is DeltaAngle(28.65, 100) = 71.35. For a desired yaw of 30, 30 -
                // 71.35 = -41.35, which DeltaAngle(0, x) keeps within -180..180, giving about
                // -0.7217 rad. After the write, camHdg and endRot still differ by 71.35 degrees.
                float nativeOffsetYaw = Mathf.DeltaAngle(currentCamHdgDeg, currentEndYaw);
                float nativeHeadingYaw = Mathf.DeltaAngle(0f, yaw - nativeOffsetYaw);
                float nativeHeadingRad = nativeHeadingYaw * Mathf.Deg2Rad;

                // endRot and testRot get a rotation with zero pitch and roll; pitch is written
                // only through camPitch.
                Quaternion headingOnlyRotation = Quaternion.Euler(0f, yaw, 0f);

                // Each write reads the value back after SetValue, so the summary shows the stored
                // result rather than only the requested one.
                if (camHdgField != null && camHdgField.FieldType == typeof(float))
                {
                    float before = currentCamHdg;
                    camHdgField.SetValue(camera, nativeHeadingRad);
                    float after = (float)camHdgField.GetValue(camera);
                    sb.Append("camHdg=" + before.ToString() + "->" + after.ToString() + "rad(" + (after * Mathf.Rad2Deg).ToString() + "deg)");
                    wroteCameraHeading = true;
                }
                else
                {
                    sb.Append("camHdg=<missing>");
                }

                if (endRotField != null && endRotField.FieldType == typeof(Quaternion))
                {
                    Quaternion before = (Quaternion)endRotField.GetValue(camera);
                    endRotField.SetValue(camera, headingOnlyRotation);
                    Quaternion after = (Quaternion)endRotField.GetValue(camera);
                    sb.Append(",endRot=" + before.eulerAngles.ToString("R") + "->" + after.eulerAngles.ToString("R"));
                    wroteQuaternionState = true;
                }
                else
                {
                    sb.Append(",endRot=<missing>");
                }

                // testRot is written the same way as endRot, but it does not count toward the
                // applied result.
                if (testRotField != null && testRotField.FieldType == typeof(Quaternion))
                {
                    Quaternion before = (Quaternion)testRotField.GetValue(camera);
                    testRotField.SetValue(camera, headingOnlyRotation);
                    Quaternion after = (Quaternion)testRotField.GetValue(camera);
                    sb.Append(",testRot=" + before.eulerAngles.ToString("R") + "->" + after.eulerAngles.ToString("R"));
                }
                else
                {
                    sb.Append(",testRot=<missing>");
                }

                // camPitch gets the folded pitch in radians. Without this field the method cannot
                // return true.
                if (camPitchField != null && camPitchField.FieldType == typeof(float))
                {
                    float before = (float)camPitchField.GetValue(camera);
                    camPitchField.SetValue(camera, pitchRad);
                    float after = (float)camPitchField.GetValue(camera);
                    sb.Append(",camPitch=" + before.ToString() + "->" + after.ToString() + "rad(" + (after * Mathf.Rad2Deg).ToString() + "deg)");
                    wrotePitch = true;
                }
                else
                {
                    sb.Append(",camPitch=<missing>");
                }

                // targetHeading and endHeading are only read for the summary; no code here writes
                // them.
                if (targetHeadingField != null && targetHeadingField.FieldType == typeof(float))
                {
                    sb.Append(",targetHeading=" + targetHeadingField.GetValue(camera));
                }
                else
                {
                    sb.Append(",targetHeading=<missing>");
                }

                if (endHeadingField != null && endHeadingField.FieldType == typeof(float))
                {
                    sb.Append(",endHeading=" + endHeadingField.GetValue(camera));
                }
                else
                {
                    sb.Append(",endHeading=<missing>");
                }

                // Mirror the same heading and pitch onto MapView's own camera state.
                try
                {
                    // MapView problems are caught separately, so they only add an entry to the
                    // summary and do not discard camera writes already made. The same flags and
                    // exact-type checks apply to MapView.fetch's fields.
                    MapView mapView = MapView.fetch;
                    if (mapView != null)
                    {
                        Type mapViewType = mapView.GetType();
                        FieldInfo mapCamHdgField = mapViewType.GetField("camHdg", flags);
                        FieldInfo mapCamPitchField = mapViewType.GetField("camPitch", flags);
                        if (mapCamHdgField != null && mapCamHdgField.FieldType == typeof(float))
                        {
                            float before = (float)mapCamHdgField.GetValue(mapView);
                            mapCamHdgField.SetValue(mapView, nativeHeadingRad);
                            float after = (float)mapCamHdgField.GetValue(mapView);
                            sb.Append(",MapView.camHdg=" + before.ToString() + "->" + after.ToString() + "rad(" + (after * Mathf.Rad2Deg).ToString() + "deg)");
                            // A MapView camHdg write also sets wroteCameraHeading. It can
                            // therefore satisfy the heading half of the applied rule even when the
                            // camera's own camHdg is missing.
                            wroteCameraHeading = true;
                        }
                        else
                        {
                            sb.Append(",MapView.camHdg=<missing>");
                        }

                        if (mapCamPitchField != null && mapCamPitchField.FieldType == typeof(float))
                        {
                            float before = (float)mapCamPitchField.GetValue(mapView);
                            mapCamPitchField.SetValue(mapView, pitchRad);
                            float after = (float)mapCamPitchField.GetValue(mapView);
                            sb.Append(",MapView.camPitch=" + before.ToString() + "->" + after.ToString() + "rad(" + (after * Mathf.Rad2Deg).ToString() + "deg)");
                        }
                        else
                        {
                            sb.Append(",MapView.camPitch=<missing>");
                        }
                    }
                    else
                    {
                        sb.Append(",MapView=<null>");
                    }
                }
                catch (Exception mapViewEx)
                {
                    sb.Append(",MapView=ERROR:" + mapViewEx.GetType().Name);
                }

                summary = sb.ToString();
                // Applied needs the pitch write plus at least one heading store, either camHdg or
                // endRot. With camPitch and endRot present but both camHdg fields missing, it
                // returns true. With camHdg present but camPitch missing, it returns false,
                // although the other writes have already happened.
                bool applied = wrotePitch && (wroteCameraHeading || wroteQuaternionState);
                WritePlanetFocusLog("DAY_SIDE_CAMERA_INTERNAL_WRITE | Applied=" + applied.ToString() +
                    " | Mode=NativeHeadingOffsetCompensation" +
                    " | DesiredRotation=" + desiredRotation.eulerAngles.ToString("R") +
                    " | DesiredYawDeg=" + yaw.ToString() +
                    " | CurrentEndYawDeg=" + currentEndYaw.ToString() +
                    " | CurrentCamHdgDeg=" + currentCamHdgDeg.ToString() +
                    " | NativeOffsetDeg=" + nativeOffsetYaw.ToString() +
                    " | NativeHeadingDeg=" + nativeHeadingYaw.ToString() +
                    " | NativeHeadingRad=" + nativeHeadingRad.ToString() +
                    " | PitchDeg=" + pitch.ToString() +
                    " | PitchRad=" + pitchRad.ToString() +
                    " | Writes=" + summary);
                return applied;
            }
            catch (Exception ex)
            {
                // On an exception the summary is replaced by the exception type and message,
                // dropping the partial write list. Writes made before the throw stay in place.
                summary = "ERROR:" + ex.GetType().Name + ":" + ex.Message;
                WritePlanetFocusLog("ERROR | DAY_SIDE_CAMERA_INTERNAL_WRITE | " + ex.GetType().Name + " | " + ex.Message);
                return false;
            }
        }

        private void LogPlanetariumCameraInternalState(PlanetariumCamera camera, CelestialBody body, string phase)
        {
            if (camera == null)
            {
                return;
            }

            try
            {
                Type type = camera.GetType();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Field names to report, in output order. A name the runtime type lacks prints
                // <missing> and the loop moves on to the next name.
                string[] names = new string[] { "endRot", "testRot", "pivotRotation", "targetHeading", "endHeading", "camHdg", "camPitch" };
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < names.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" | ");
                    }

                    sb.Append(names[i]);
                    sb.Append("=");
                    FieldInfo field = type.GetField(names[i], flags);
                    if (field == null)
                    {
                        sb.Append("<missing>");
                        continue;
                    }

                    object value = field.GetValue(camera);
                    // Quaternions print as Euler angles and Vector3 values use the "R" format.
                    // Everything else uses ToString, and a null value prints as null.
                    if (value is Quaternion)
                    {
                        Quaternion q = (Quaternion)value;
                        sb.Append(q.eulerAngles.ToString("R"));
                    }
                    else if (value is Vector3)
                    {
                        Vector3 v = (Vector3)value;
                        sb.Append(v.ToString("R"));
                    }
                    else
                    {
                        sb.Append(value != null ? value.ToString() : "null");
                    }
                }

                // The live pivot and camera transform rotations come before the field list, so the
                // transforms can be compared with the stored fields on one line.
                Transform pivot = GetPlanetariumCameraPivot(camera);
                WritePlanetFocusLog("DAY_SIDE_CAMERA_INTERNAL_STATE | Phase=" + phase +
                    " | Body=" + (body != null ? body.bodyName : "None") +
                    " | PivotRotation=" + (pivot != null ? pivot.rotation.eulerAngles.ToString("R") : "None") +
                    " | CameraRotation=" + (camera.transform != null ? camera.transform.rotation.eulerAngles.ToString("R") : "None") +
                    " | " + sb.ToString());
            }
            catch (Exception ex)
            {
                // phase tags which call point produced the line, for example
                // AfterInternalStateApply.
                WritePlanetFocusLog("ERROR | DAY_SIDE_CAMERA_INTERNAL_STATE | Phase=" + phase + " | Body=" + (body != null ? body.bodyName : "None") + " | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        private Transform GetPlanetariumCameraPivot(PlanetariumCamera camera)
        {
            if (camera == null)
            {
                return null;
            }

            try
            {
                Type type = camera.GetType();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // The pivot field is tried first. A missing field, or one holding null or a
                // non-Transform value, falls through to the method lookup.
                FieldInfo pivotField = type.GetField("pivot", flags);
                if (pivotField != null)
                {
                    Transform pivot = pivotField.GetValue(camera) as Transform;
                    if (pivot != null)
                    {
                        return pivot;
                    }
                }

                // Type.EmptyTypes restricts the lookup to a GetPivot overload with no parameters,
                // which is why Invoke can pass null arguments.
                MethodInfo getPivot = type.GetMethod("GetPivot", flags, null, Type.EmptyTypes, null);
                if (getPivot != null)
                {
                    Transform result = getPivot.Invoke(camera, null) as Transform;
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            catch
            {
            }

            // Reflection errors are swallowed, so callers only ever receive a Transform or null.
            return null;
        }

        private void LogKopernicusMultiStarLights(CelestialBody focusedBody)
        {
            if (focusedBody == null)
            {
                return;
            }

            try
            {
                // Every loaded Light is fetched here; the filtering down to scaled-space star
                // lights happens item by item in the loop.
                UnityEngine.Object[] lights = UnityEngine.Object.FindObjectsOfType(typeof(UnityEngine.Light));
                int candidateCount = 0;
                string bestOwnerName = "None";
                // The best values start below any real score, at -1 and negative infinity. They
                // reach the summary unchanged only when no candidate was found.
                float bestIntensity = -1f;
                double bestDirectionalMatch = double.NegativeInfinity;
                double bestProbeScore = double.NegativeInfinity;

                if (lights != null)
                {
                    for (int i = 0; i < lights.Length; i++)
                    {
                        UnityEngine.Light light = lights[i] as UnityEngine.Light;
                        if (!IsKopernicusScaledStarLight(light))
                        {
                            continue;
                        }

                        candidateCount++;
                        string ownerName = GetScaledStarLightOwnerName(light);
                        // The owner name taken from the light's name is matched case-insensitively
                        // against bodies. An unmatched name leaves distance at -1 and the dot
                        // products at NaN, and they are logged that way.
                        CelestialBody owner = FindBodyByName(ownerName);
                        Vector3d bodyToOwner = Vector3d.zero;
                        double distance = -1.0;
                        double forwardDot = double.NaN;
                        double oppositeDot = double.NaN;
                        double directionalMatch = double.NaN;

                        if (owner != null)
                        {
                            // This vector runs from the focused body to the owner. It is
                            // normalized only when non-zero, so a light whose owner is the focused
                            // body itself keeps NaN dot products.
                            bodyToOwner = owner.position - focusedBody.position;
                            distance = bodyToOwner.magnitude;
                            if (bodyToOwner.sqrMagnitude > 0.000001 && light.transform != null)
                            {
                                bodyToOwner.Normalize();
                                Vector3d forward = light.transform.forward;
                                if (forward.sqrMagnitude > 0.000001)
                                {
                                    forward.Normalize();
                                    forwardDot = Vector3d.Dot(forward, bodyToOwner);
                                    oppositeDot = Vector3d.Dot(-forward, bodyToOwner);
                                    // The opposite dot is the negated forward dot, so the match is
                                    // the absolute cosine, 0..1. A light pointing straight toward
                                    // the owner and one pointing straight away both score 1.
                                    directionalMatch = Math.Max(forwardDot, oppositeDot);
                                }
                            }
                        }

                        // Intensity is clamped at zero and scaled by 1000 so that it dominates the
                        // score. Intensity 1.2 with match 0.8 scores 1200.8, and an intensity lead
                        // above 0.001 outweighs the largest possible match difference of 1. A NaN
                        // match adds nothing.
                        double probeScore = Math.Max(0.0, light.intensity) * 1000.0;
                        if (!double.IsNaN(directionalMatch))
                        {
                            probeScore += directionalMatch;
                        }

                        // Strict greater-than keeps the first of equally scored lights in the
                        // order FindObjectsOfType returned them.
                        if (probeScore > bestProbeScore)
                        {
                            bestProbeScore = probeScore;
                            bestOwnerName = ownerName;
                            bestIntensity = light.intensity;
                            bestDirectionalMatch = directionalMatch;
                        }

                        string parentName = light.transform != null && light.transform.parent != null ? light.transform.parent.name : "None";
                        WritePlanetFocusLog("KOPERNICUS_STAR_LIGHT" +
                            " | FocusBody=" + focusedBody.bodyName +
                            " | LightName=" + light.name +
                            " | Owner=" + ownerName +
                            " | OwnerBody=" + (owner != null ? owner.bodyName : "None") +
                            " | OwnerType=" + (owner != null ? GetEffectiveBodyType(owner) : "None") +
                            " | Parent=" + parentName +
                            " | Enabled=" + light.enabled.ToString() +
                            " | Intensity=" + light.intensity.ToString() +
                            " | Forward=" + (light.transform != null ? light.transform.forward.ToString("R") : "None") +
                            " | Distance=" + distance.ToString() +
                            " | BodyToOwner=" + (owner != null ? bodyToOwner.ToString("R") : "None") +
                            " | ForwardDot=" + forwardDot.ToString() +
                            " | NegativeForwardDot=" + oppositeDot.ToString() +
                            " | DirectionalMatch=" + directionalMatch.ToString());
                    }
                }

                // The summary is written even when no candidate was found, so an empty scan still
                // leaves one line with Candidates=0.
                WritePlanetFocusLog("KOPERNICUS_STAR_LIGHT_SUMMARY" +
                    " | FocusBody=" + focusedBody.bodyName +
                    " | Candidates=" + candidateCount.ToString() +
                    " | BestOwner=" + bestOwnerName +
                    " | BestIntensity=" + bestIntensity.ToString() +
                    " | BestDirectionalMatch=" + bestDirectionalMatch.ToString() +
                    " | ProbeScore=" + bestProbeScore.ToString());
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | KOPERNICUS_STAR_LIGHT | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        private bool IsKopernicusScaledStarLight(UnityEngine.Light light)
        {
            // Only directional lights whose names start with the prefix, ignoring case, and have
            // at least one character after it are accepted.
            if (light == null || light.type != UnityEngine.LightType.Directional || string.IsNullOrEmpty(light.name))
            {
                return false;
            }

            if (!light.name.StartsWith("Scaledspace SunLight ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A name that is exactly the prefix is rejected. A name with only spaces after the
            // prefix passes here, but it yields an empty owner name, which FindBodyByName treats
            // as no match.
            return light.name.Length > "Scaledspace SunLight ".Length;
        }

        private string GetScaledStarLightOwnerName(UnityEngine.Light light)
        {
            if (light == null || string.IsNullOrEmpty(light.name))
            {
                return "None";
            }

            // For a light named "Scaledspace SunLight Foo" this returns "Foo"; Trim removes
            // whitespace around the suffix.
            if (light.name.StartsWith("Scaledspace SunLight ", StringComparison.OrdinalIgnoreCase) && light.name.Length > "Scaledspace SunLight ".Length)
            {
                return light.name.Substring("Scaledspace SunLight ".Length).Trim();
            }

            // Names without the prefix fall back to the parent transform's name. Candidates
            // accepted by IsKopernicusScaledStarLight always carry the prefix, so this branch only
            // serves other lights.
            if (light.transform != null && light.transform.parent != null)
            {
                return light.transform.parent.name;
            }

            return "None";
        }

        private CelestialBody FindBodyByName(string bodyName)
        {
            if (string.IsNullOrEmpty(bodyName))
            {
                return null;
            }

            // This is a linear, case-insensitive search of bodies. Null entries are skipped, and
            // the first match in list order wins when names collide.
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];
                if (body == null)
                {
                    continue;
                }

                if (string.Equals(body.bodyName, bodyName, StringComparison.OrdinalIgnoreCase))
                {
                    return body;
                }
            }

            return null;
        }

        private void LogSharedSunShaderControllers(CelestialBody focusedBody)
        {
            if (focusedBody == null)
            {
                return;
            }

            try
            {
                // The type is found by full name among the loaded assemblies, so no compile-time
                // reference to it is needed. When no assembly defines it, a single Type=None line
                // is written.
                Type type = FindLoadedType("Kopernicus.Components.SharedSunShaderController");
                if (type == null)
                {
                    WritePlanetFocusLog("SHARED_SUN_SHADER_CONTROLLER | FocusBody=" + focusedBody.bodyName + " | Type=None");
                    return;
                }

                UnityEngine.Object[] controllers = UnityEngine.Object.FindObjectsOfType(type);
                WritePlanetFocusLog("SHARED_SUN_SHADER_CONTROLLER_COUNT | FocusBody=" + focusedBody.bodyName + " | Count=" + controllers.Length.ToString());

                for (int i = 0; i < controllers.Length; i++)
                {
                    UnityEngine.Object item = controllers[i];
                    if (item == null)
                    {
                        continue;
                    }

                    // A result that is not a Component gets None for GameObject and Parent and N/A
                    // from both state helpers.
                    Component component = item as Component;
                    string itemName = item.name;
                    string ownerName = component != null && component.gameObject != null ? component.gameObject.name : "None";
                    string parentName = component != null && component.transform != null && component.transform.parent != null
                        ? component.transform.parent.name
                        : "None";
                    string baseType = item.GetType().BaseType != null ? item.GetType().BaseType.FullName : "None";

                    // Building the Members value invokes every readable non-indexed property
                    // getter on the controller, so logging runs that getter code.
                    WritePlanetFocusLog("SHARED_SUN_SHADER_CONTROLLER" +
                        " | FocusBody=" + focusedBody.bodyName +
                        " | Owner=" + itemName +
                        " | GameObject=" + ownerName +
                        " | Parent=" + parentName +
                        " | RuntimeType=" + item.GetType().FullName +
                        " | BaseType=" + baseType +
                        " | Enabled=" + GetComponentEnabledState(component) +
                        " | Active=" + GetComponentActiveState(component) +
                        " | Members=" + DumpAllReadableRuntimeMembers(item));
                }
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | SHARED_SUN_SHADER_CONTROLLER | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        private string DumpAllReadableRuntimeMembers(object instance)
        {
            if (instance == null)
            {
                return "None";
            }

            StringBuilder sb = new StringBuilder();
            Type type = instance.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // GetFields with these flags returns the runtime type's own private fields plus
            // inherited public and protected ones, but not the private fields of base classes.
            FieldInfo[] fields = type.GetFields(flags);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                object value;
                try
                {
                    // A field whose read throws is skipped, and the dump continues with the next
                    // field.
                    value = field.GetValue(instance);
                }
                catch
                {
                    continue;
                }

                if (!IsSafeRuntimeValue(value))
                {
                    continue;
                }

                // Each entry is tagged F: or P: with the member name and the simple type name, and
                // AppendRuntimeMember then formats the value.
                AppendRuntimeMember(sb, "F:" + field.Name + ":" + field.FieldType.Name, value);
            }

            PropertyInfo[] properties = type.GetProperties(flags);
            for (int i = 0; i < properties.Length; i++)
            {
                PropertyInfo property = properties[i];
                // Write-only and indexed properties are skipped, because they cannot be read
                // without arguments.
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                object value;
                try
                {
                    value = property.GetValue(instance, null);
                }
                catch
                {
                    continue;
                }

                if (!IsSafeRuntimeValue(value))
                {
                    continue;
                }

                AppendRuntimeMember(sb, "P:" + property.Name + ":" + property.PropertyType.Name, value);
            }

            // An object with no accepted members reports None rather than an empty string.
            return sb.Length > 0 ? sb.ToString() : "None";
        }

        private bool IsSafeRuntimeValue(object value)
        {
            // Null is accepted, so members holding null still appear in the dump.
            if (value == null)
            {
                return true;
            }

            Type type = value.GetType();
            // Accepted values are primitives, enums, strings, decimals, CelestialBody, Unity
            // objects and a fixed set of Unity vector, quaternion and color structs. Other values,
            // such as collections, delegates or plain class instances, are left out of the dump.
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is CelestialBody || value is UnityEngine.Object || value is Vector2 || value is Vector3 || value is Vector4 || value is Quaternion || value is Color || value is Color32)
            {
                return true;
            }

            return false;
        }

        private void LogKopernicusStarComponents(CelestialBody focusedBody)
        {
            if (focusedBody == null)
            {
                return;
            }

            try
            {
                // This follows the same pattern as the shader-controller scan: the type is looked
                // up by full name, and if it is absent only a Type=None line is written.
                Type starType = FindLoadedType("Kopernicus.RuntimeUtility.StarComponent");
                if (starType == null)
                {
                    WritePlanetFocusLog("KOPERNICUS_STAR_COMPONENT | FocusBody=" + focusedBody.bodyName + " | Type=None");
                    return;
                }

                UnityEngine.Object[] starComponents = UnityEngine.Object.FindObjectsOfType(starType);
                WritePlanetFocusLog("KOPERNICUS_STAR_COMPONENT_COUNT | FocusBody=" + focusedBody.bodyName + " | Count=" + starComponents.Length.ToString());

                for (int i = 0; i < starComponents.Length; i++)
                {
                    UnityEngine.Object item = starComponents[i];
                    if (item == null)
                    {
                        continue;
                    }

                    string itemName = item.name;
                    Component component = item as Component;
                    string ownerName = "None";
                    string parentName = "None";
                    // Components report their GameObject and parent names; other object kinds keep
                    // None for both.
                    if (component != null)
                    {
                        ownerName = component.gameObject != null ? component.gameObject.name : "None";
                        if (component.transform != null && component.transform.parent != null)
                        {
                            parentName = component.transform.parent.name;
                        }
                    }

                    // The body name comes from the first non-null member declared as
                    // CelestialBody, or None.
                    string celestialBodyName = ExtractCelestialBodyName(item);
                    WritePlanetFocusLog("KOPERNICUS_STAR_COMPONENT" +
                        " | FocusBody=" + focusedBody.bodyName +
                        " | Owner=" + itemName +
                        " | GameObject=" + ownerName +
                        " | Parent=" + parentName +
                        " | CelestialBody=" + celestialBodyName +
                        " | Enabled=" + GetComponentEnabledState(component) +
                        " | Active=" + GetComponentActiveState(component) +
                        " | Members=" + ReadKopernicusStarMembers(item));
                }
            }
            catch (Exception ex)
            {
                WritePlanetFocusLog("ERROR | KOPERNICUS_STAR_COMPONENT | " + ex.GetType().Name + " | " + ex.Message);
            }
        }

        private Type FindLoadedType(string fullName)
        {
            // Assemblies are searched in the order the AppDomain lists them, and the first match
            // is returned. GetType is called with throwOnError false, and any exception from one
            // assembly is ignored so the search continues.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly assembly = assemblies[i];
                try
                {
                    Type type = assembly.GetType(fullName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        private string ExtractCelestialBodyName(object instance)
        {
            if (instance == null)
            {
                return "None";
            }

            try
            {
                Type type = instance.GetType();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                // Properties are checked before fields. Only members whose declared type is
                // exactly CelestialBody count; members of a derived or base type are not matched.
                PropertyInfo[] properties = type.GetProperties(flags);
                for (int i = 0; i < properties.Length; i++)
                {
                    PropertyInfo property = properties[i];
                    if (!property.CanRead || property.GetIndexParameters().Length != 0)
                    {
                        continue;
                    }

                    if (property.PropertyType != typeof(CelestialBody))
                    {
                        continue;
                    }

                    // The first non-null value wins. A getter that throws jumps to the outer catch
                    // and ends the whole search with None, even if a later field would have
                    // matched.
                    CelestialBody body = property.GetValue(instance, null) as CelestialBody;
                    if (body != null)
                    {
                        return body.bodyName;
                    }
                }

                FieldInfo[] fields = type.GetFields(flags);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (field.FieldType != typeof(CelestialBody))
                    {
                        continue;
                    }

                    CelestialBody body = field.GetValue(instance) as CelestialBody;
                    if (body != null)
                    {
                        return body.bodyName;
                    }
                }
            }
            catch
            {
            }

            return "None";
        }

        private string GetComponentEnabledState(Component component)
        {
            // Only Behaviour subclasses have an enabled flag. A null component, or one such as
            // Transform, reports N/A.
            Behaviour behaviour = component as Behaviour;
            if (behaviour == null)
            {
                return "N/A";
            }

            return behaviour.enabled ? "True" : "False";
        }

        private string GetComponentActiveState(Component component)
        {
            if (component == null || component.gameObject == null)
            {
                return "N/A";
            }

            // activeInHierarchy is false when any parent GameObject is inactive, not only when the
            // component's own GameObject is.
            return component.gameObject.activeInHierarchy ? "True" : "False";
        }
    }
}
