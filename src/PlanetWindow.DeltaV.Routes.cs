/*
 * Downloads reference delta-v map images, draws them in a zoomable, draggable viewport with a
 * toolbar, and estimates delta-v routes between celestial bodies. The map view keeps its current
 * zoom and pan in shared fields. It saves them per view key in dictionaries, so switching maps
 * restores the earlier framing. On a first visit with no saved state, it computes a reading zoom
 * once the texture exists. Route costs come from the reference catalog when it has the start/end
 * pair. Otherwise they are estimated: a departure cost, a transfer between the two bodies'
 * branches under their lowest common parent, and an arrival cost. BuildDeltaVBodyEntries flattens
 * a system's hierarchy depth-first for listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using UnityEngine;

namespace PlanetFocus
{
    public partial class PlanetWindow
    {
        /// <summary>
        /// Returns the whole response body as a byte array, or null for an empty URL, a URL that
        /// does not produce an HttpWebRequest, or a missing response stream.
        /// </summary>
        private byte[] DownloadDeltaVReferenceMap(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            // Adds TLS 1.2 to the process-wide protocol flags without removing existing ones. Any
            // failure to set it is ignored, so the request is still attempted.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            // The 'as' cast yields null for non-HTTP schemes such as file URLs, which makes the
            // method return null.
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            if (request == null) return null;
            request.Method="GET"; request.UserAgent="PlanetFocus/1.0 KSP1 DeltaVMap"; request.Timeout=9000; request.ReadWriteTimeout=9000; request.AllowAutoRedirect=true;
            // A failed connection, an HTTP error status or a timeout past 9 seconds throws from
            // GetResponse, and this method does not catch it.
            using (WebResponse response=request.GetResponse())
            using (Stream stream=response.GetResponseStream())
            using (MemoryStream memory=new MemoryStream())
            {
                if (stream==null) return null;
                // Copies in 32 KB chunks until Read returns 0, so the full length does not need to
                // be known in advance.
                byte[] buffer=new byte[32768]; int read;
                while ((read=stream.Read(buffer,0,buffer.Length))>0) memory.Write(buffer,0,read);
                return memory.ToArray();
            }
        }
        /// <summary>
        /// Destroys every cached map texture, then empties all per-map caches and the saved
        /// per-view zoom and pan. After this, each map's load-attempt record, error text and origin
        /// label are gone as well.
        /// </summary>
        private void ReleaseDeltaVReferenceMapTextures()
        {
            foreach (KeyValuePair<string,Texture2D> entry in deltaVReferenceMapTextures) if (entry.Value!=null) UnityEngine.Object.Destroy(entry.Value);
            deltaVReferenceMapTextures.Clear(); deltaVReferenceMapLoadAttempted.Clear(); deltaVReferenceMapErrors.Clear();
            deltaVReferenceMapOrigins.Clear();
            deltaVMapZoomByView.Clear(); deltaVMapPanByView.Clear();
        }
        /// <summary>
        /// Zoom at which the visible texture width fills the viewport minus 22 px of margin.
        /// Example: viewport 522 px, texture 2000 px, UV width 0.5 gives 1000 visible px and a zoom
        /// of 500/1000 = 0.5. The result is clamped to 0.08–5.
        /// </summary>
        private float CalculateDeltaVMapReadingZoom(Rect viewport,Texture2D texture,Rect sourceUv)
        {
            if (texture==null) return 1f;
            float visibleWidth=Mathf.Max(1f,texture.width * Mathf.Max(0.001f,sourceUv.width));
            return Mathf.Clamp((viewport.width-22f)/visibleWidth,0.08f,5f);
        }
        /// <summary>
        /// Whole-texture fit that uses the smaller axis ratio after an 18 px margin, clamped to
        /// 0.1–2.5. Returns 1 for a missing or zero-sized texture.
        /// </summary>
        private float CalculateDeltaVMapFitZoom(Rect viewport,Texture2D texture)
        {
            if (texture==null||texture.width<=0||texture.height<=0) return 1f;
            float zx=(viewport.width-18f)/texture.width, zy=(viewport.height-18f)/texture.height;
            return Mathf.Clamp(Mathf.Min(zx,zy),0.1f,2.5f);
        }
        /// <summary>
        /// Fit for only the UV sub-rectangle. Example: viewport 518×318 and visible 1000×600 give
        /// zx = 0.5 and zy = 0.5, so the zoom is 0.5. The 0.001 and 1 px floors keep a zero-sized
        /// UV from dividing by zero.
        /// </summary>
        private float CalculateDeltaVMapFitZoom(Rect viewport,Texture2D texture,Rect sourceUv)
        {
            if (texture==null) return 1f;
            float visibleWidth=Mathf.Max(1f,texture.width * Mathf.Max(0.001f,sourceUv.width));
            float visibleHeight=Mathf.Max(1f,texture.height * Mathf.Max(0.001f,sourceUv.height));
            float zx=(viewport.width-18f)/visibleWidth, zy=(viewport.height-18f)/visibleHeight;
            return Mathf.Clamp(Mathf.Min(zx,zy),0.08f,5f);
        }
        private void DrawReferenceDeltaVMap(Rect graphRect,CelestialBody system,DeltaVReferenceMapDescriptor descriptor)
        {
            if (descriptor==null) return;
            Texture2D texture=GetDeltaVReferenceMapTexture(descriptor,false);
            Rect sourceUv=descriptor.HasSourceUv ? descriptor.SourceUv : new Rect(0f,0f,1f,1f);
            // The view key falls back to the descriptor key, so each separate view of one map can
            // remember its own zoom and pan.
            string currentViewKey=!string.IsNullOrEmpty(descriptor.ViewKey) ? descriptor.ViewKey : descriptor.Key;

            Rect toolbarRect=new Rect(graphRect.x+8f,graphRect.y+7f,graphRect.width-16f,24f);
            Rect fitRect=new Rect(toolbarRect.x,toolbarRect.y,82f,22f);
            Rect readRect=new Rect(fitRect.xMax+4f,toolbarRect.y,78f,22f);
            Rect zoomOutRect=new Rect(readRect.xMax+4f,toolbarRect.y,25f,22f);
            Rect zoomLabelRect=new Rect(zoomOutRect.xMax+2f,toolbarRect.y,54f,22f);
            Rect zoomInRect=new Rect(zoomLabelRect.xMax+2f,toolbarRect.y,25f,22f);
            Rect viewport=new Rect(graphRect.x+7f,graphRect.y+36f,graphRect.width-14f,graphRect.height-43f);

            // Reframing runs when a reframe was requested or the view changed since the last
            // frame. It runs before the buttons, so a button click in the same event overrides the
            // restored framing.
            if (deltaVMapAutoFramePending || !string.Equals(deltaVLastMapKey,currentViewKey,StringComparison.OrdinalIgnoreCase))
            {
                float rememberedZoom=1f;
                Vector2 rememberedPan=Vector2.zero;
                bool hasRememberedZoom=deltaVMapZoomByView.TryGetValue(currentViewKey,out rememberedZoom);
                bool hasRememberedPan=deltaVMapPanByView.TryGetValue(currentViewKey,out rememberedPan);
                // The saved state is restored only when both zoom and pan were saved. With no
                // texture and no saved state, the reframe waits for the texture.
                if (hasRememberedZoom && hasRememberedPan)
                {
                    deltaVMapZoom=rememberedZoom;
                    deltaVMapPan=rememberedPan;
                }
                else if(texture!=null)
                {
                    deltaVMapPan=Vector2.zero;
                    deltaVMapZoom=CalculateDeltaVMapReadingZoom(viewport,texture,sourceUv);
                }
                // The view key is recorded only once framing has actually been applied. While the
                // texture is still loading, the block therefore runs again on later frames.
                if (texture!=null || (hasRememberedZoom && hasRememberedPan))
                {
                    deltaVMapAutoFramePending=false;
                    deltaVLastMapKey=currentViewKey;
                }
            }
            // Both buttons reset the pan to centred. The zoom changes only when a texture exists.
            if (GUI.Button(fitRect,"AJUSTER",PlanetFocusTheme.ExplorerButton))
            {
                deltaVMapPan=Vector2.zero;
                if(texture!=null)deltaVMapZoom=CalculateDeltaVMapFitZoom(viewport,texture,sourceUv);
            }
            if (GUI.Button(readRect,"LECTURE",PlanetFocusTheme.ExplorerButton))
            {
                deltaVMapPan=Vector2.zero;
                if(texture!=null)deltaVMapZoom=CalculateDeltaVMapReadingZoom(viewport,texture,sourceUv);
            }
            // Each click divides or multiplies the zoom by 1.15, for example 1.00 to 0.87 to 0.76,
            // within the same 0.08–5 range as the reading zoom.
            if (GUI.Button(zoomOutRect,"−",PlanetFocusTheme.ExplorerButton)) deltaVMapZoom=Mathf.Clamp(deltaVMapZoom/1.15f,0.08f,5f);
            GUI.Label(zoomLabelRect,(deltaVMapZoom*100f).ToString("0")+"%",PlanetFocusTheme.ExplorerMutedText);
            if (GUI.Button(zoomInRect,"+",PlanetFocusTheme.ExplorerButton)) deltaVMapZoom=Mathf.Clamp(deltaVMapZoom*1.15f,0.08f,5f);

            float trailingX=zoomInRect.xMax+6f;
            // The mode button appears only for a system whose body is named "Sun" and that has at
            // least one loaded body from each of the two name groups.
            bool showReferenceMapModeToggle=system!=null&&string.Equals(system.bodyName,"Sun",StringComparison.OrdinalIgnoreCase)&&
                (HasLoadedBodyNamed("Sarnus")||HasLoadedBodyNamed("Urlum")||HasLoadedBodyNamed("Neidon")||HasLoadedBodyNamed("Plock"))&&
                (HasLoadedBodyNamed("Blas")||HasLoadedBodyNamed("Geet")||HasLoadedBodyNamed("Jot")||HasLoadedBodyNamed("Subon")||HasLoadedBodyNamed("Cind"));
            // The button is drawn only if 88 px remain before the toolbar's right edge, so it
            // never overlaps the origin label space.
            if (showReferenceMapModeToggle && trailingX+88f<toolbarRect.xMax)
            {
                Rect authorityRect=new Rect(trailingX,toolbarRect.y,82f,22f);
                // Cycles AUTO, then OPM, then QUACK, then back to AUTO. Any other stored value
                // also returns to AUTO.
                if (GUI.Button(authorityRect,deltaVReferenceMapManualMode,deltaVReferenceMapManualMode=="AUTO"?PlanetFocusTheme.ExplorerToggleOn:PlanetFocusTheme.ExplorerButton))
                {
                    if(deltaVReferenceMapManualMode=="AUTO")deltaVReferenceMapManualMode="OPM";
                    else if(deltaVReferenceMapManualMode=="OPM")deltaVReferenceMapManualMode="QUACK";
                    else deltaVReferenceMapManualMode="AUTO";
                    // Clearing the last key and returning at once skips the rest of this frame.
                    // The next frame then reframes against the descriptor chosen under the new
                    // mode.
                    deltaVMapAutoFramePending=true;
                    deltaVLastMapKey="";
                    return;
                }
                trailingX=authorityRect.xMax+5f;
            }
            if (descriptor.IsKcalbeloh && trailingX+72f<toolbarRect.xMax)
            {
                Rect profileRect=new Rect(trailingX,toolbarRect.y,68f,22f);
                // Toggles between the bright and dark variants of this map and forces a reframe in
                // the same way as the mode button.
                if (GUI.Button(profileRect,deltaVKcalbelohUseBrightMap?"CLAIR":"SOMBRE",PlanetFocusTheme.ExplorerButton))
                {
                    deltaVKcalbelohUseBrightMap=!deltaVKcalbelohUseBrightMap;
                    deltaVMapAutoFramePending=true;
                    deltaVLastMapKey="";
                    return;
                }
                trailingX=profileRect.xMax+5f;
            }
            string originText=null;
            deltaVReferenceMapOrigins.TryGetValue(descriptor.Key,out originText);
            // Shows the recorded origin if there is one. Otherwise it shows "MÉMOIRE" when a
            // texture is already present, or "CHARGEMENT" while none is loaded.
            string displayOriginText=!string.IsNullOrEmpty(originText)?originText:(texture!=null?"MÉMOIRE":"CHARGEMENT");
            GUI.Label(new Rect(trailingX,toolbarRect.y+2f,Mathf.Max(40f,toolbarRect.xMax-trailingX-4f),18f),displayOriginText+" • glisser • molette",PlanetFocusTheme.ExplorerMutedText);
            GUI.Box(viewport,GUIContent.none,PlanetFocusTheme.ExplorerCanvas);

            // Without a texture, the error panel replaces the map, and navigation and saving of
            // the zoom and pan are skipped.
            if (texture==null)
            {
                DrawDeltaVReferenceMapLoadError(viewport,descriptor);
                return;
            }

            // The zoom and pan are saved after navigation handling, so drags and wheel changes
            // made this frame are remembered for the view.
            HandleDeltaVRouteCanvasNavigation(viewport);
            deltaVMapZoomByView[currentViewKey]=deltaVMapZoom;
            deltaVMapPanByView[currentViewKey]=deltaVMapPan;
            float sourceWidth=texture.width*sourceUv.width;
            float sourceHeight=texture.height*sourceUv.height;
            float width=sourceWidth*deltaVMapZoom;
            float height=sourceHeight*deltaVMapZoom;
            // The image is centred in the viewport and offset by a pan expressed in unzoomed
            // texture pixels. Example: a 1000 px source at zoom 0.5 is 500 px wide. A viewport
            // centre at x = 300 with pan.x = 40 gives x = 300 − 250 + 20 = 70.
            Rect drawRect=new Rect(viewport.center.x-width*0.5f+deltaVMapPan.x*deltaVMapZoom,
                                   viewport.center.y-height*0.5f+deltaVMapPan.y*deltaVMapZoom,
                                   width,height);
            // The group clips the image to the viewport, so coordinates inside it are taken
            // relative to the viewport's corner.
            GUI.BeginGroup(viewport);
            GUI.DrawTextureWithTexCoords(new Rect(drawRect.x-viewport.x,drawRect.y-viewport.y,drawRect.width,drawRect.height),
                                        texture,sourceUv,true);
            GUI.EndGroup();
            DrawExplorerInnerBorder(viewport);
            DrawDeltaVMapFocusEffect(viewport,system);
        }
        /// <summary>
        /// Draws a pulsing accent frame and a focus caption only on Repaint events. It does so only
        /// when the selected body's star is the system being shown.
        /// </summary>
        private void DrawDeltaVMapFocusEffect(Rect viewport,CelestialBody system)
        {
            if (selectedBody==null||system==null||FindSystemStar(selectedBody)!=system||Event.current.type!=EventType.Repaint) return;
            // The alpha swings between 0.35 and 0.65. PingPong at a rate of 1.15 gives a full
            // cycle of about 1.74 s in real time.
            float pulse=0.35f+0.3f*Mathf.PingPong(Time.realtimeSinceStartup*1.15f,1f);
            Color previousColor=GUI.color;
            Color accent=PlanetFocusTheme.ExplorerAccentColor; accent.a=pulse; GUI.color=accent;
            Texture2D white=GetExplorerPixelTexture();
            GUI.DrawTexture(new Rect(viewport.x,viewport.y,viewport.width,2f),white);
            GUI.DrawTexture(new Rect(viewport.x,viewport.yMax-2f,viewport.width,2f),white);
            GUI.DrawTexture(new Rect(viewport.x,viewport.y,2f,viewport.height),white);
            GUI.DrawTexture(new Rect(viewport.xMax-2f,viewport.y,2f,viewport.height),white);
            // The earlier GUI colour is restored so the tint does not leak into later controls.
            GUI.color=previousColor;
            GUI.Label(new Rect(viewport.xMax-210f,viewport.y+7f,200f,20f),"FOCUS • "+selectedBody.bodyName,PlanetFocusTheme.ExplorerMutedText);
            if (deltaVRouteStart!=null&&deltaVRouteEnd!=null)
                GUI.Label(new Rect(viewport.x+10f,viewport.y+7f,Mathf.Max(120f,viewport.width-230f),20f),"Δv  "+deltaVRouteStart.bodyName+"  →  "+deltaVRouteEnd.bodyName,PlanetFocusTheme.ExplorerMutedText);
        }
        /// <summary>
        /// Centred 450×176 panel that shows the recorded error for this map, or a default message,
        /// along with the expected cache file name.
        /// </summary>
        private void DrawDeltaVReferenceMapLoadError(Rect viewport,DeltaVReferenceMapDescriptor descriptor)
        {
            Rect panelRect=new Rect(viewport.center.x-225f,viewport.center.y-88f,450f,176f);
            GUI.Box(panelRect,GUIContent.none,PlanetFocusTheme.ListPanel);
            GUI.Label(new Rect(panelRect.x+16f,panelRect.y+12f,panelRect.width-32f,24f),"CARTE DE RÉFÉRENCE INDISPONIBLE",PlanetFocusTheme.ExplorerTitle);
            string detail="";
            deltaVReferenceMapErrors.TryGetValue(descriptor.Key,out detail);
            GUI.Label(new Rect(panelRect.x+16f,panelRect.y+43f,panelRect.width-32f,72f),
                      (string.IsNullOrEmpty(detail)?"Aucune image n'a été chargée.":detail)+"\nFichier attendu : "+descriptor.CacheFileName,
                      PlanetFocusTheme.ExplorerMutedText);
            if (GUI.Button(new Rect(panelRect.center.x-75f,panelRect.yMax-41f,150f,27f),"RÉESSAYER",PlanetFocusTheme.ExplorerButton))
            {
                // Passing true asks the texture getter to force a new load. The reframe flag makes
                // the map frame itself once the image arrives.
                GetDeltaVReferenceMapTexture(descriptor,true);
                deltaVMapAutoFramePending=true;
            }
        }
        private void DrawDeltaVReferenceMapFooterOverlay(Rect viewport,CelestialBody system,DeltaVReferenceMapDescriptor descriptor)
        {
            if (descriptor==null) return;
            // The source label is limited to 280 px or 48 % of the viewport width, whichever is
            // smaller.
            GUI.Label(new Rect(viewport.x+10f,viewport.yMax-29f,Mathf.Min(280f,viewport.width*0.48f),19f),descriptor.SourceLabel,PlanetFocusTheme.ExplorerMutedText);
        }
        private void DrawDeltaVRouteSummary(Rect rect,CelestialBody system)
        {
            // Until both route ends are chosen, only the instruction text is shown.
            if (deltaVRouteStart==null||deltaVRouteEnd==null)
            {
                GUI.Label(new Rect(rect.x+10f,rect.y+10f,rect.width-20f,20f),"DÉPART puis DESTINATION via la liste PlanetFocus.",PlanetFocusTheme.ExplorerMutedText);
                return;
            }
            // The route is recomputed on every call, and so on every GUI event that draws this
            // summary.
            DeltaVRouteResult route=CalculateDeltaVRoute(deltaVRouteStart,deltaVRouteEnd,system);
            string title=deltaVRouteStart.bodyName+"  →  "+deltaVRouteEnd.bodyName;
            string costText=route.Valid?FormatDeltaV(route.Total):"N/A";
            GUI.Label(new Rect(rect.x+10f,rect.y+5f,rect.width-20f,20f),title+"  •  TOTAL "+costText,route.Valid?PlanetFocusTheme.ExplorerToggleOn:PlanetFocusTheme.ExplorerMutedText);
            GUI.Label(new Rect(rect.x+10f,rect.y+24f,rect.width-20f,16f),route.Summary,PlanetFocusTheme.ExplorerMutedText);
        }

        /// <summary>
        /// Returns an invalid result with a default summary for a null or identical start and end.
        /// A catalog match is used as is. Otherwise costs are estimated from the orbit hierarchy.
        /// </summary>
        private DeltaVRouteResult CalculateDeltaVRoute(CelestialBody start,CelestialBody end,CelestialBody system)
        {
            DeltaVRouteResult result=new DeltaVRouteResult{ Valid=false, Total=0.0, Summary="Estimation indisponible.", Detail="" };
            if (start==null||end==null||start==end) return result;

            DeltaVReferenceRoute referenceRoute;
            DeltaVReferenceProfile referenceProfile;
            // A catalog route takes priority over estimation. Its costs are copied without change,
            // and only the common parent is computed locally.
            if (DeltaVProfileCatalog.TryGetReferenceRoute(start,end,out referenceRoute,out referenceProfile))
            {
                result.Valid=true;
                result.CrossSystem=false;
                result.Departure=referenceRoute.Departure;
                result.Transfer=referenceRoute.Transfer;
                result.Arrival=referenceRoute.Arrival;
                result.Total=referenceRoute.Total;
                result.CommonParent=FindLowestCommonDeltaVParent(start,end);
                result.UsesReferenceProfile=true;
                result.ReferenceProfileName=referenceProfile.DisplayName;
                result.ReferenceSource=referenceRoute.SourceLabel;
                result.Summary="RÉFÉRENCE  •  Départ "+FormatDeltaV(result.Departure)+"  •  transfert "+FormatDeltaV(result.Transfer)+"  •  arrivée "+FormatDeltaV(result.Arrival);
                result.Detail="Valeurs de référence validées pour la planification stock.";
                return result;
            }

            // Two bodies under different star roots count as cross-system. They still get an
            // estimate if some common ancestor exists.
            bool crossSystem=FindSystemStar(start)!=FindSystemStar(end);
            CelestialBody commonParent=FindLowestCommonDeltaVParent(start,end);
            if (commonParent==null)
            {
                result.Summary=crossSystem?"Route inter-systèmes sélectionnée, mais aucun référentiel orbital commun n'est exposé par ce pack.":"Aucun parent orbital commun exploitable.";
                result.Detail=crossSystem?"Sélection conservée : PlanetFocus n'invente pas un Δv si la hiérarchie du pack ne fournit pas de liaison calculable.":"";
                return result;
            }

            double departure=EstimateBodyDepartureCost(start);
            double arrival=EstimateBodyArrivalCost(end);
            double transfer=EstimateCrossOrbitTransfer(start,end,commonParent);
            // Any NaN term leaves the result invalid instead of producing a partial total.
            if (double.IsNaN(departure)||double.IsNaN(arrival)||double.IsNaN(transfer))
            {
                result.Summary="Données orbitales insuffisantes pour une estimation complète.";
                return result;
            }

            // Each term is floored at zero before the total is summed.
            result.Departure=Math.Max(0.0,departure);
            result.Transfer=Math.Max(0.0,transfer);
            result.Arrival=Math.Max(0.0,arrival);
            result.Total=result.Departure+result.Transfer+result.Arrival;
            result.CrossSystem=crossSystem;
            result.CommonParent=commonParent;
            result.Valid=true;
            result.Summary="ESTIMÉ  •  "+(crossSystem?"INTER-SYSTÈMES  •  ":"")+"Départ "+FormatDeltaV(departure)+"  •  transfert "+FormatDeltaV(transfer)+"  •  arrivée "+FormatDeltaV(arrival);
            result.Detail=crossSystem?"≈ transfert inter-systèmes calculé via le parent orbital commun réellement exposé par le pack ; idéal, sans pertes ni changement de plan.":"≈ idéal : orbites circulaires, sans pertes aérodynamiques/gravity losses/changement de plan.";
            return result;
        }

        /// <summary>
        /// Lowest common ancestor. It first collects every body on the first chain, including the
        /// first body itself, then walks the second chain until it meets one of them. A body is
        /// therefore its own common parent with any of its descendants.
        /// </summary>
        private CelestialBody FindLowestCommonDeltaVParent(CelestialBody first,CelestialBody second)
        {
            if (first==null||second==null) return null;
            HashSet<CelestialBody> firstAncestors=new HashSet<CelestialBody>();
            CelestialBody current=first;
            int guard=0;
            // A walk stops at a null or self-referencing parent or after 64 steps, so a cyclic
            // hierarchy cannot loop forever.
            while (current!=null&&guard<64)
            {
                firstAncestors.Add(current);
                CelestialBody parent=current.referenceBody;
                if (parent==null||parent==current) break;
                current=parent;
                guard++;
            }
            current=second;
            guard=0;
            while (current!=null&&guard<64)
            {
                if (firstAncestors.Contains(current)) return current;
                CelestialBody parent=current.referenceBody;
                if (parent==null||parent==current) break;
                current=parent;
                guard++;
            }
            return null;
        }

        /// <summary>
        /// Sums surface-to-low-orbit and low-orbit-to-escape at the parking altitude. Returns 0,
        /// not NaN, when local estimation is not possible, so the route can still be valid.
        /// </summary>
        private double EstimateBodyDepartureCost(CelestialBody body)
        {
            if (!CanEstimateLocalDeltaV(body)) return 0.0;
            double parkingAltitude=GetDeltaVParkingAltitude(body);
            return EstimateSurfaceToLowOrbitDeltaV(body,parkingAltitude)+EstimateLowOrbitToEscapeDeltaV(body,parkingAltitude);
        }

        /// <summary>
        /// Uses the same two terms as departure, in reverse order, so a body's arrival cost equals
        /// its departure cost.
        /// </summary>
        private double EstimateBodyArrivalCost(CelestialBody body)
        {
            if (!CanEstimateLocalDeltaV(body)) return 0.0;
            double parkingAltitude=GetDeltaVParkingAltitude(body);
            return EstimateLowOrbitToEscapeDeltaV(body,parkingAltitude)+EstimateSurfaceToLowOrbitDeltaV(body,parkingAltitude);
        }

        /// <summary>
        /// Circular orbital speed of the child around its direct parent, sqrt(mu/a), scaled by
        /// 0.18. Returns NaN unless the child orbits exactly this parent with a positive axis and
        /// mu.
        /// </summary>
        private double EstimateHierarchyTransferDeltaV(CelestialBody parent,CelestialBody child)
        {
            if (parent==null||child==null||child.orbit==null||child.referenceBody!=parent) return double.NaN;
            double semiMajor=Math.Abs(child.orbit.semiMajorAxis);
            if (semiMajor<=0.0||parent.gravParameter<=0.0) return double.NaN;
            return Math.Sqrt(parent.gravParameter/semiMajor)*0.18;
        }

        /// <summary>
        /// Hohmann transfer between the circular orbits of the two branch bodies that sit directly
        /// under the common parent.
        /// </summary>
        private double EstimateCrossOrbitTransfer(CelestialBody start,CelestialBody end,CelestialBody commonParent)
        {
            if (start==null||end==null||commonParent==null) return double.NaN;
            CelestialBody startBranch=FindDeltaVChildUnderParent(start,commonParent);
            CelestialBody endBranch=FindDeltaVChildUnderParent(end,commonParent);
            // When either end is itself the common parent, or both ends share one branch, the
            // same-branch estimate takes over.
            if (startBranch==null||endBranch==null||startBranch==endBranch||startBranch==commonParent||endBranch==commonParent)
                return EstimateSameBranchTransfer(start,end);
            if (startBranch.orbit==null||endBranch.orbit==null||commonParent.gravParameter<=0.0) return double.NaN;
            double r1=Math.Abs(startBranch.orbit.semiMajorAxis), r2=Math.Abs(endBranch.orbit.semiMajorAxis);
            if (r1<=0.0||r2<=0.0) return double.NaN;
            double mu=commonParent.gravParameter;
            // Example with mu = 1, r1 = 1 and r2 = 4: a = 2.5, v1 = 1, v2 = 0.5. Transfer speeds
            // are 1.265 at r1 and 0.316 at r2, so the cost is 0.265 + 0.184 = 0.449.
            double aTransfer=(r1+r2)*0.5;
            double v1=Math.Sqrt(mu/r1), v2=Math.Sqrt(mu/r2);
            double vTransfer1=Math.Sqrt(mu*(2.0/r1-1.0/aTransfer)), vTransfer2=Math.Sqrt(mu*(2.0/r2-1.0/aTransfer));
            return Math.Abs(vTransfer1-v1)+Math.Abs(v2-vTransfer2);
        }

        /// <summary>
        /// Walks up from the body and returns the ancestor whose direct parent is the given parent.
        /// Example: a moon of a planet of a star, searched against the star, yields the planet.
        /// Returns null if the parent is never reached.
        /// </summary>
        private CelestialBody FindDeltaVChildUnderParent(CelestialBody body,CelestialBody parent)
        {
            if (body==null||parent==null) return null;
            // If the body is the parent itself, the parent is returned. EstimateCrossOrbitTransfer
            // then finds the parent as a branch and takes the same-branch path.
            if (body==parent) return parent;
            CelestialBody current=body;
            int guard=0;
            while (current!=null&&guard<64)
            {
                CelestialBody candidateParent=current.referenceBody;
                if (candidateParent==parent) return current;
                if (candidateParent==null||candidateParent==current) break;
                current=candidateParent;
                guard++;
            }
            return null;
        }

        /// <summary>
        /// Handles a direct parent–child pair with the scaled orbital speed, where a NaN counts as
        /// zero. Otherwise it re-splits the pair under their own lowest common parent.
        /// </summary>
        private double EstimateSameBranchTransfer(CelestialBody start,CelestialBody end)
        {
            if (start==null||end==null) return double.NaN;
            if (start.referenceBody==end&&start.orbit!=null)
            {
                double outbound=EstimateHierarchyTransferDeltaV(end,start);
                return double.IsNaN(outbound)?0.0:outbound;
            }
            if (end.referenceBody==start&&end.orbit!=null)
            {
                double inbound=EstimateHierarchyTransferDeltaV(start,end);
                return double.IsNaN(inbound)?0.0:inbound;
            }
            CelestialBody commonParent=FindLowestCommonDeltaVParent(start,end);
            if (commonParent==null) return double.NaN;
            CelestialBody startBranch=FindDeltaVChildUnderParent(start,commonParent);
            CelestialBody endBranch=FindDeltaVChildUnderParent(end,commonParent);
            // When both ends share a branch, or a branch cannot be found, the transfer term is
            // zero rather than an invalid result.
            if (startBranch==null||endBranch==null||startBranch==endBranch) return 0.0;
            return EstimateCrossOrbitTransfer(startBranch,endBranch,commonParent);
        }

        /// <summary>
        /// Approximates the ellipse with 48 line segments. The last point, at 360°, coincides with
        /// the starting point and closes the shape.
        /// </summary>
        private void DrawDeltaVEllipse(Vector2 center,float radiusX,float radiusY)
        {
            Vector2 previous=new Vector2(center.x+radiusX,center.y);
            for (int index=1;index<=48;index++)
            {
                float angle=360.0f*index/48.0f*Mathf.Deg2Rad;
                Vector2 point=new Vector2(center.x+Mathf.Cos(angle)*radiusX,center.y+Mathf.Sin(angle)*radiusY);
                DrawExplorerLine(previous,point,1.0f);
                previous=point;
            }
        }

        /// <summary>
        /// Flattens the system into a pre-order list. The root comes first at depth 0, and then
        /// each child is followed directly by its own subtree.
        /// </summary>
        private List<DeltaVBodyEntry> BuildDeltaVBodyEntries(CelestialBody system)
        {
            List<DeltaVBodyEntry> result=new List<DeltaVBodyEntry>();
            if (system==null) return result;
            result.Add(new DeltaVBodyEntry{ Body=system, Parent=null, Depth=0 });
            AppendDeltaVChildren(result,system,1,new HashSet<CelestialBody>());
            return result;
        }

        /// <summary>
        /// Children are sorted by the orbit comparer before they are appended. The depth cap of 64
        /// and the visited set stop runaway recursion on cyclic or very deep hierarchies.
        /// </summary>
        private void AppendDeltaVChildren(List<DeltaVBodyEntry> result,CelestialBody parent,int depth,HashSet<CelestialBody> visited)
        {
            if (result==null||parent==null||depth>64) return;
            // A body reached a second time is skipped, so each body's children are listed only
            // once.
            if (visited.Contains(parent)) return;
            visited.Add(parent);
            List<CelestialBody> children=GetExplorerCachedDirectChildren(parent,false);
            children.Sort(CompareExplorerBodiesByOrbit);
            foreach (CelestialBody child in children)
            {
                if (child==null) continue;
                result.Add(new DeltaVBodyEntry{ Body=child, Parent=parent, Depth=depth });
                AppendDeltaVChildren(result,child,depth+1,visited);
            }
        }
    }
}
