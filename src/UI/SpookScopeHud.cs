/*
 * Draws a screen overlay with Unity IMGUI, doing all its work during Repaint events. Draw is the
 * single entry point: it requires a local player and a captured cursor, shows the fading toast,
 * stops for the Hidden preset, draws dropped-camera beacons, and only with an active camera adds
 * viewfinder guides, subject brackets, the telemetry card and the comment feed as the preset and
 * settings allow. Every solid shape goes through FillRect, which tints one lazily created 1×1
 * white texture. Text uses GUIStyles that EnsureStyles rebuilds when the clamped HUD scale
 * changes, and the same clamped value scales all geometry.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using SpookScope.Config;
using SpookScope.Core;

namespace SpookScope.UI
{
    /// <summary>
    /// Draws the SpookScope HUD each repaint: the toast, dropped-camera beacons, viewfinder
    /// guides, subject brackets, the telemetry card with projected views and money, and the
    /// comment feed.
    /// </summary>
    public static class SpookScopeHud
    {
        /// <summary>
        /// HUD scale times 100 that the cached styles were built for; -1 matches no valid key,
        /// since valid keys run from 70 to 150.
        /// </summary>
        private static int _cachedScaleKey = -1;

        /// <summary>
        /// The early returns run in a fixed order: the toast still appears under the Hidden preset,
        /// beacons need a non-Hidden preset, and everything after them also needs
        /// telemetry.HasActiveCamera.
        /// </summary>
        public static void Draw(TapeTelemetrySnapshot telemetry)
        {
            // OnGUI runs for layout and input events too; drawing only on Repaint keeps each
            // element to one pass per frame.
            if (Event.current.type != EventType.Repaint) return;
            if (!ShouldRenderGameplayHud()) return;

            EnsureStyles();

            // Same clamp as EnsureStyles, so text size and geometry agree; for example, a setting
            // of 2.0 draws at 1.5.
            float s = Mathf.Clamp(ModSettings.HudScale, 0.7f, 1.5f);

            // 1. Draw active, fading in-game notification toast
            DrawActiveToast(s);

            if (ModSettings.CurrentPreset == HudPresetMode.Hidden)
            {
                return;
            }

            // 2. Draw Dropped Camera Radar Beacons (global scan - visible regardless of who is holding tape)
            if (ModSettings.ShowCameraRescueBeacon && CameraBeaconTracker.Pings.Count > 0)
            {
                DrawDroppedCameraBeacons(CameraBeaconTracker.Pings, s);
            }

            // Without an active camera, the guides, brackets, card and feed are all skipped.
            if (!telemetry.HasActiveCamera)
            {
                return;
            }

            HudPresetMode mode = ModSettings.CurrentPreset;

            // 3. Pro Viewfinder Grid and Subject Frame Directors (Only when player holds camera)
            if (telemetry.IsHeldByLocalPlayer)
            {
                if (ModSettings.ShowViewfinderGrid)
                {
                    // The grid is drawn only in the Director and ViewfinderOnly presets.
                    if (mode == HudPresetMode.Director || mode == HudPresetMode.ViewfinderOnly)
                    {
                        DrawViewfinderFrameGuides(telemetry, s);
                    }
                }

                if (ModSettings.ShowSubjectScanner)
                {
                    // Brackets appear in every preset that reaches this point except CompactBar.
                    if (mode != HudPresetMode.CompactBar)
                    {
                        DrawSubjectBrackets(SubjectScanner.CurrentTargets, s);
                    }
                }
            }

            // 4. Live Telemetry Cockpit & Numbers (every preset except viewfinder-only; compact when not holding tape)
            if (ModSettings.ShowLiveQuotaTelemetry && mode != HudPresetMode.ViewfinderOnly)
            {
                // For example, the Director preset while a teammate holds the camera still gets
                // the compact card.
                bool compact = (mode == HudPresetMode.CompactBar || !telemetry.IsHeldByLocalPlayer);
                DrawTelemetryCard(telemetry, s, compact);
            }

            // 5. Stylish Live Comments Feed (Only in Director preset)
            if (ModSettings.ShowLiveComments && mode == HudPresetMode.Director)
            {
                if (CommentFeed.Comments.Count > 0)
                {
                    DrawLiveCommentsFeed(CommentFeed.Comments, s);
                }
            }
        }

        private static bool ShouldRenderGameplayHud()
        {
            // Without a local player the whole HUD, including the toast, is suppressed.
            if (Player.localPlayer == null)
            {
                return false;
            }

            // Hide HUD elements when cursor is visible AND unlocked (e.g. standard pause menu open)
            if (Cursor.visible && Cursor.lockState == CursorLockMode.None)
            {
                // A cursor that is visible but locked or confined does not hide the HUD; both
                // conditions must hold.
                return false;
            }

            return true;
        }

        private static void DrawActiveToast(float scale)
        {
            // A null or empty message draws nothing.
            if (string.IsNullOrEmpty(ModSettings.LastToastMessage))
            {
                return;
            }

            // Uses unscaled time so time-scale changes do not stretch the toast; a negative
            // elapsed time also hides it.
            float elapsed = Time.unscaledTime - ModSettings.LastToastTime;
            // Visible from 0 to 2.1 s. The alpha is clamp01((2.1 - elapsed) / 0.55), so it stays 1
            // until 1.55 s; at 1.8 s it is 0.3 / 0.55 ≈ 0.55.
            if (elapsed < 0f || elapsed > 2.1f)
            {
                return;
            }

            // Calculate fade out alpha during the last 0.55 seconds
            float alpha = Mathf.Clamp01((2.1f - elapsed) / 0.55f);

            // At scale 1 the toast is 230×26, centred horizontally, with its top 76 px above the
            // bottom edge.
            float tw = 230f * scale;
            float th = 26f * scale;
            Rect toastRect = new Rect((Screen.width - tw) * 0.5f, Screen.height - 76f * scale, tw, th);

            Color bgCol = BgPanelDark;
            // Background and border alphas are multiplied by the fade, the border by a further
            // 0.75.
            bgCol.a *= alpha;
            FillRect(toastRect, bgCol);
            
            Color brdCol = PaceCyan;
            brdCol.a *= alpha * 0.75f;
            DrawOutline(toastRect, 1f, brdCol);

            Color oldCol = GUI.color;
            // Text fades through GUI.color; the old colour is restored so later draws are not
            // tinted.
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(toastRect, ModSettings.LastToastMessage, _badgeStyle);
            GUI.color = oldCol;
        }

        // ---------------------------------------------------------------------
        // PROFESSIONAL VIEWFINDER FRAMES (safe-zone margins)
        // ---------------------------------------------------------------------
        private static void DrawViewfinderFrameGuides(TapeTelemetrySnapshot telemetry, float scale)
        {
            float screenW = Screen.width;
            float screenH = Screen.height;

            // The safe zone insets 8.5% of the width and 9.5% of the height; at 1920×1080 that is
            // 163.2 and 102.6 px, leaving 1593.6×874.8.
            float marginX = screenW * 0.085f;
            float marginY = screenH * 0.095f;

            float safeW = screenW - (marginX * 2f);
            float safeH = screenH - (marginY * 2f);

            // High-contrast brackets (emerald if night-shot is active, otherwise clean sharp frame white)
            Color brCol = (ModSettings.IsNightShotActive && ModSettings.AllowNightShotViewfinder) ? NightShotEmerald : CornerBracketColor;

            float bracketLen = Mathf.Round(26f * scale);
            // Bracket length is rounded to whole pixels, and thickness never drops below 1 px.
            float bracketThick = Mathf.Max(1f, Mathf.Round(2f * scale));

            // Corner top-left
            DrawCornerL(marginX, marginY, bracketLen, bracketThick, 1f, 1f, brCol);
            // Corner top-right
            DrawCornerL(marginX + safeW, marginY, bracketLen, bracketThick, -1f, 1f, brCol);
            // Corner bottom-left
            DrawCornerL(marginX, marginY + safeH, bracketLen, bracketThick, 1f, -1f, brCol);
            // Corner bottom-right
            DrawCornerL(marginX + safeW, marginY + safeH, bracketLen, bracketThick, -1f, -1f, brCol);

            // Classic rule-of-thirds crosshair
            float gridArm = Mathf.Round(10f * scale);
            // Draws a small cross at each of the four intersections of the 1/3 and 2/3 lines of
            // the safe zone; the +1 centres each tick on a 1 px line.
            for (int ix = 1; ix <= 2; ix++)
            {
                for (int iy = 1; iy <= 2; iy++)
                {
                    float gx = marginX + (safeW * (ix / 3f));
                    float gy = marginY + (safeH * (iy / 3f));

                    // Small horizontal tick
                    FillRect(new Rect(gx - gridArm, gy, gridArm * 2f + 1f, 1f), HairlineGrid);
                    // Small vertical tick
                    FillRect(new Rect(gx, gy - gridArm, 1f, gridArm * 2f + 1f), HairlineGrid);
                }
            }

            // Center screen focus reticle (+)
            float cx = screenW * 0.5f;
            float cy = screenH * 0.5f;
            // The centre reticle uses the same colour as the corner brackets, so it turns emerald
            // with them.
            float crossSize = Mathf.Round(6f * scale);
            FillRect(new Rect(cx - crossSize, cy, crossSize * 2f + 1f, 1f), brCol);
            FillRect(new Rect(cx, cy - crossSize, 1f, crossSize * 2f + 1f), brCol);

            // Optical lens data string at bottom safe-zone edge
            float textY = marginY + safeH + (6f * scale);
            // Linear mapping: a ratio of 0 shows 1.0x and a ratio of 0.4 shows 2.0x.
            float zoomVal = 1.0f + (CinematographyController.CurrentZoomRatio * 2.5f);
            // Invariant culture keeps the decimal point a '.' in every locale.
            string zoomStr = zoomVal.ToString("0.0", CultureInfo.InvariantCulture);
            string modeStr = telemetry.IsSelfieFlipped ? "SELFIE LENS" : "MAIN LENS";
            // The NVG suffix appears only when night shot is allowed in the viewfinder, and shows
            // the configured key plus whether it is on.
            string nvgStr = ModSettings.AllowNightShotViewfinder ? (ModSettings.IsNightShotActive ? string.Format("  •  [NVG ON ({0})]", ModSettings.NightShotKey) : string.Format("  •  NVG ({0})", ModSettings.NightShotKey)) : string.Empty;
            string lensData = "OPTICAL " + zoomStr + "x  •  " + modeStr + nvgStr;
            
            // Placed 6 px (scaled) below the bottom edge of the safe zone.
            GUI.Label(new Rect(marginX, textY, 520f * scale, 22f * scale), lensData, _subMetricStyle);
        }

        private static void DrawTelemetryCard(TapeTelemetrySnapshot t, float scale, bool compact)
        {
            // At scale 1 the compact card is 256×74 and the full card is 292×124, anchored 22 px
            // from the right and 20 px from the top.
            float cardW = (compact ? 256f : 292f) * scale;
            float cardH = (compact ? 74f : 124f) * scale;
            // Anchor to top-right to keep left region clear for the vintage tape timecode
            float x = Screen.width - cardW - 22f * scale;
            float y = 20f * scale;

            Rect cardRect = new Rect(x, y, cardW, cardH);
            FillRect(cardRect, BgPanelDark);
            DrawOutline(cardRect, 1f, BorderSubtle);

            // Header color state bar
            Color stateCol = t.QuotaMetWithTape ? QuotaGreen : (t.IsRecording ? RecRed : StandbyAmber);
            // The bar colour gives quota-met green priority over recording red, then standby
            // amber; the bar is at least 2 px tall.
            FillRect(new Rect(x, y, cardW, Mathf.Max(2f, 3f * scale)), stateCol);

            float innerPad = 11f * scale;
            float left = x + innerPad;
            float inWidth = cardW - (innerPad * 2f);

            float cursorY = y + 8f * scale;

            // REC indicator block
            bool blinkOn = !t.IsRecording || ((Mathf.FloorToInt(Time.unscaledTime * 2.6f) % 2) == 0);
            // floor(time × 2.6) flips parity about every 0.385 s, making the dot blink while
            // recording; when not recording blinkOn is always true and the dot is amber.
            Color dotCol = t.IsRecording ? (blinkOn ? RecRed : new Color(1f, 0.24f, 0.24f, 0.25f)) : StandbyAmber;
            float dotSize = Mathf.Round(8f * scale);
            FillRect(new Rect(left, cursorY + 4f * scale, dotSize, dotSize), dotCol);

            // Recording picks between the local tape and a crew camera; otherwise HasActiveCamera
            // picks standby or NO SIGNAL.
            string label = t.IsRecording
                ? (t.IsHeldByLocalPlayer ? "REC • LIVE TAPE" : "REC • CREW CAM")
                : (t.HasActiveCamera ? "STBY • TAPE READY" : "NO SIGNAL");

            GUI.Label(new Rect(left + dotSize + 6f * scale, cursorY, inWidth * 0.72f, 18f * scale), label, _headerStyle);

            // Efficiency Grade Badge
            string gradeStr = "GRADE " + t.EfficiencyGrade;
            // The 68 px badge is right-aligned inside the inner padding, level with the header.
            Rect gradeRect = new Rect(x + cardW - innerPad - 68f * scale, cursorY, 68f * scale, 17f * scale);
            FillRect(gradeRect, new Color(1f, 1f, 1f, 0.08f));
            GUI.Label(gradeRect, gradeStr, _badgeStyle);

            cursorY += 20f * scale;

            // Prominent projected views and money
            string viewsStr = TapeEvaluator.FormatViewsCompact(t.ProjectedViews);
            // N0 in invariant culture adds comma grouping; for example 12345 becomes "+$12,345".
            string moneyStr = "+$" + t.ProjectedMoney.ToString("N0", CultureInfo.InvariantCulture);
            // The colour tag renders only because _bigMetricStyle has richText enabled.
            string mainStats = viewsStr + " VIEWS   <color=#7EF7B8>" + moneyStr + "</color>";
            GUI.Label(new Rect(left, cursorY, inWidth, 26f * scale), mainStats, _bigMetricStyle);
            cursorY += 26f * scale;

            // Solid crystal-clear progress bar (Current Quota Views + Tape Directed Potential Views Up To Goal)
            float barH = Mathf.Max(6f, 8f * scale);
            FillRect(new Rect(left, cursorY, inWidth, barH), new Color(1f, 1f, 1f, 0.11f));

            // Skipping this when no quota is required avoids dividing by zero; only the empty
            // track is drawn.
            if (t.RequiredQuotaViews > 0)
            {
                // For example, 300 of 1000 views with a progress ratio of 0.55 gives a base
                // segment 30% wide and a potential segment from 30% to 55%.
                float basePct = Mathf.Clamp01((float)t.CurrentQuotaViews / t.RequiredQuotaViews);
                float potentialPct = Mathf.Clamp01(t.QuotaProgressRatio);

                if (basePct > 0f)
                {
                    FillRect(new Rect(left, cursorY, inWidth * basePct, barH), new Color(0.45f, 0.72f, 0.95f, 0.65f)); // solid base
                }

                // The potential segment starts where the base ends and is drawn only when it
                // extends past it.
                if (potentialPct > basePct)
                {
                    Color fillCol = t.QuotaMetWithTape ? QuotaGreen : PaceCyan;
                    FillRect(new Rect(left + (inWidth * basePct), cursorY, inWidth * (potentialPct - basePct), barH), fillCol);
                }
            }

            cursorY += barH + 6f * scale;

            // The compact card ends after the bar; the two text lines below need the taller full
            // card.
            if (compact)
            {
                return;
            }

            string totalStatus;
            if (t.RequiredQuotaViews > 0)
            {
                totalStatus = string.Format("QUOTA: {0} / {1} ({2}%)",
                    TapeEvaluator.FormatViewsCompact(t.CombinedViewsWithTape),
                    TapeEvaluator.FormatViewsCompact(t.RequiredQuotaViews),
                    Mathf.RoundToInt(t.QuotaProgressRatio * 100f));
            }
            else
            {
                // With no required quota, the line shows the accepted clip count instead of
                // progress.
                totalStatus = string.Format("TOTAL CLIPS: {0}", t.TotalClipsAccepted);
            }

            if (t.QuotaMetWithTape)
            {
                // Rich text is appended, which _subMetricStyle renders because richText is on.
                totalStatus += "  <color=#48F596>[MET!]</color>";
            }

            GUI.Label(new Rect(left, cursorY, inWidth, 18f * scale), totalStatus, _subMetricStyle);
            cursorY += 17f * scale;

            // Rounds up, so 0.2 s remaining shows as 1s.
            int secLeft = Mathf.CeilToInt(t.FilmSecondsRemaining);
            // A pace below 1 view per second shows "0/s" rather than a rounded fraction.
            string paceStr = t.ViewsPerSecond >= 1f ? "+" + TapeEvaluator.FormatViewsCompact(Mathf.RoundToInt(t.ViewsPerSecond)) + "/s" : "0/s";
            string filmStr = string.Format("FILM: {0}s ({1}%)   •   PACE: {2}   •   DAY {3}",
                secLeft, Mathf.RoundToInt(t.FilmPercentRemaining * 100f), paceStr, t.CurrentDay);
            GUI.Label(new Rect(left, cursorY, inWidth, 18f * scale), filmStr, _subMetricStyle);
        }

        // ---------------------------------------------------------------------
        // SMART SUBJECT DIRECTORS & CLIP LIMIT PROTECTOR
        // ---------------------------------------------------------------------
        private static void DrawSubjectBrackets(IReadOnlyList<TrackedSubjectTarget> targets, float scale)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                TrackedSubjectTarget target = targets[i];

                // Radar bracket centered on character's head
                float bracketSize = Mathf.Clamp(115f / Mathf.Max(1.6f, target.DistanceMeters * 0.28f), 42f, 96f) * scale;
                // bracketSize is clamp(115 / max(1.6, d × 0.28), 42, 96) × scale. Up to about 5.7
                // m the divisor stays 1.6, giving 71.9; at 8 m it is 51.3; beyond about 9.8 m the
                // 42 floor applies.
                float halfSize = bracketSize * 0.5f;

                float bx = target.ScreenPositionGui.x;
                float by = target.ScreenPositionGui.y;

                Color frameCol;
                // The same priority, saturated first and then actively scoring, decides both the
                // frame colour and the status text.
                if (target.IsSaturated)
                {
                    frameCol = SaturatedRed;
                }
                else if (target.IsActivelyScoring)
                {
                    frameCol = QuotaGreen;
                }
                else
                {
                    frameCol = PaceCyan;
                }

                // Arms are at least 8 px and lines at least 1.5 px, so distant targets stay
                // readable.
                float arm = Mathf.Max(8f, bracketSize * 0.26f);
                float lineW = Mathf.Max(1.5f, 2f * scale);

                // The corners sit at the centre ± half size, and their signs point each arm
                // inward.
                DrawCornerL(bx - halfSize, by - halfSize, arm, lineW, 1f, 1f, frameCol);
                DrawCornerL(bx + halfSize, by - halfSize, arm, lineW, -1f, 1f, frameCol);
                DrawCornerL(bx - halfSize, by + halfSize, arm, lineW, 1f, -1f, frameCol);
                DrawCornerL(bx + halfSize, by + halfSize, arm, lineW, -1f, -1f, frameCol);

                // Dynamic status tag under bracket
                string statusLine;
                if (target.IsSaturated)
                {
                    statusLine = string.Format("MAXED {0}/{1} • PAN AWAY", target.AcceptedClips, target.MaxClips);
                }
                else if (target.AcceptedClips > 0)
                {
                    statusLine = string.Format("CLIPS {0}/{1} • {2}",
                        target.AcceptedClips, target.MaxClips, target.IsActivelyScoring ? "RECORDING" : "IN FRAME");
                }
                else
                {
                    statusLine = "FRESH SUBJECT!";
                }

                // {1:0} rounds the distance to whole metres; the newline splits the name and the
                // status across the two lines of the 32 px tag.
                string annotation = string.Format("{0}  [{1:0}m]\n{2}", target.DisplayName, target.DistanceMeters, statusLine);

                float tagWidth = 210f * scale;
                float tagHeight = 32f * scale;
                // Centred under the bracket with a 5 px (scaled) gap.
                Rect tagRect = new Rect(bx - (tagWidth * 0.5f), by + halfSize + 5f * scale, tagWidth, tagHeight);

                FillRect(tagRect, new Color(0.03f, 0.04f, 0.06f, 0.72f));
                Color oldCol = GUI.color;
                // The label takes the frame colour through GUI.color, which is restored
                // afterwards.
                GUI.color = frameCol;
                GUI.Label(tagRect, annotation, _subjectStyle);
                GUI.color = oldCol;
            }
        }

        // ---------------------------------------------------------------------
        // IN-GAME COMMENTARY FEED
        // ---------------------------------------------------------------------
        private static void DrawLiveCommentsFeed(IReadOnlyList<LiveSpookComment> comments, float scale)
        {
            float boxWidth = 282f * scale;
            // Right-aligned like the telemetry card; at scale 1 the feed starts at y=154, 10 px
            // below the full card's bottom edge at 144.
            float x = Screen.width - boxWidth - 22f * scale;
            float cursorY = 154f * scale;

            float now = Time.unscaledTime;

            // Walks the list backwards, so its last element is drawn at the top and earlier
            // entries stack below.
            for (int i = comments.Count - 1; i >= 0; i--)
            {
                LiveSpookComment c = comments[i];
                float elapsedSec = now - c.CreatedUnscaledTime;

                // Expired comments are skipped without reserving a slot.
                if (elapsedSec > CommentFeed.CommentLifetimeSeconds)
                {
                    continue;
                }

                // Fades in over 0.22 s and out over the last 1.25 s of the lifetime, and the two
                // factors multiply; at 0.11 s the alpha is 0.5.
                float fadeIn = Mathf.Clamp01(elapsedSec / 0.22f);
                float fadeOut = Mathf.Clamp01((CommentFeed.CommentLifetimeSeconds - elapsedSec) / 1.25f);
                float alpha = fadeIn * fadeOut;

                // Nearly invisible cards are skipped and take no space, so the cards below move
                // up.
                if (alpha <= 0.02f)
                {
                    continue;
                }

                float cardH = 48f * scale;
                Rect cardRect = new Rect(x, cursorY, boxWidth, cardH);

                Color innerBg = BgCardDark;
                innerBg.a *= alpha;
                FillRect(cardRect, innerBg);

                // Accent progress/clip line on the left (green for high-value, cyan for normal)
                Color accentCol = c.IsHighValueHighlight ? QuotaGreen : PaceCyan;
                accentCol.a *= alpha;
                FillRect(new Rect(x, cursorY, Mathf.Max(2f, 3f * scale), cardH), accentCol);

                Color oldCol = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);

                // Timecode and handle
                int m = Mathf.FloorToInt(c.ClipTimestamp / 60f);
                int s = Mathf.FloorToInt(c.ClipTimestamp % 60f);
                string header = string.Format("{0}  @{1}  •  {2:00}:{3:00}  •  ♥ {4}", c.Emoticon, c.ViewerHandle, m, s, c.Likes);
                GUI.Label(new Rect(x + 9f * scale, cursorY + 4f * scale, boxWidth - 14f * scale, 16f * scale), header, _commentHandleStyle);

                // Display text
                GUI.Label(new Rect(x + 9f * scale, cursorY + 21f * scale, boxWidth - 14f * scale, 24f * scale), c.Text, _commentBodyStyle);
                GUI.color = oldCol;

                // Each card advances the stack by 48 px plus a 6 px gap (both scaled).
                cursorY += cardH + 6f * scale;
            }
        }

        // ---------------------------------------------------------------------
        // DROPPED CAMERA RADAR BEACON
        // ---------------------------------------------------------------------
        private static void DrawDroppedCameraBeacons(IReadOnlyList<DroppedCameraPing> pings, float scale)
        {
            for (int i = 0; i < pings.Count; i++)
            {
                DroppedCameraPing ping = pings[i];

                // Subtle soft pulse breath on the marker alpha
                float breath = 0.72f + 0.28f * Mathf.Sin(Time.unscaledTime * 5.0f);

                // The alpha breathes between 0.44 and 1.0 over about 1.26 s; it depends only on
                // time, so all beacons pulse in phase.
                Color pulseCol = new Color(1f, 0.68f, 0.18f, breath);
                float ringSize = Mathf.Round(12f * scale);

                float cx = ping.ScreenPositionGui.x;
                float cy = ping.ScreenPositionGui.y;

                // The 12 px ring scales with the HUD, but the 4×4 centre dot does not.
                DrawOutline(new Rect(cx - ringSize * 0.5f, cy - ringSize * 0.5f, ringSize, ringSize), Mathf.Max(1.5f, 2f * scale), pulseCol);
                FillRect(new Rect(cx - 2f, cy - 2f, 4f, 4f), pulseCol);

                // The views suffix appears only when the estimate is above zero.
                string distStr = string.Format("CAM DROPPED • {0:0}m{1}",
                    ping.DistanceMeters,
                    (ping.EstimatedViewsOnDisc > 0 ? (" • " + TapeEvaluator.FormatViewsCompact(ping.EstimatedViewsOnDisc) + " VIEWS") : string.Empty));

                float bw = 215f * scale;
                float bh = 22f * scale;
                // The tag is centred under the ring and kept 12 px inside the screen edges.
                float bx = Mathf.Clamp(cx - (bw * 0.5f), 12f, Screen.width - bw - 12f);
                float by = Mathf.Clamp(cy + ringSize * 0.5f + (4f * scale), 12f, Screen.height - bh - 12f);

                Rect tagRect = new Rect(bx, by, bw, bh);
                FillRect(tagRect, new Color(0.06f, 0.04f, 0.02f, 0.82f));
                DrawOutline(tagRect, 1f, pulseCol);

                GUI.Label(tagRect, distStr, _beaconStyle);
            }
        }

        // ---------------------------------------------------------------------
        // GUI PRIMITIVES & STYLING
        // ---------------------------------------------------------------------
        private static void DrawCornerL(float x, float y, float arm, float thick, float dirX, float dirY, Color col)
        {
            // Horizontal line
            float hX = dirX > 0f ? x : x - arm;
            // A positive dirX or dirY draws the arm right or down from (x, y), and a negative one
            // draws it left or up, with a thickness offset so the line stays inside the corner;
            // for example dirX -1 at x=100 with arm 26 spans 74 to 100.
            float hY = dirY > 0f ? y : y - thick;
            FillRect(new Rect(hX, hY, arm, thick), col);

            // Vertical line
            float vX = dirX > 0f ? x : x - thick;
            float vY = dirY > 0f ? y : y - arm;
            FillRect(new Rect(vX, vY, thick, arm), col);
        }

        /// <summary>
        /// All four strips lie inside r; the corner squares are painted twice, so translucent
        /// colours look denser there.
        /// </summary>
        private static void DrawOutline(Rect r, float thick, Color col)
        {
            FillRect(new Rect(r.x, r.y, r.width, thick), col); // top
            FillRect(new Rect(r.x, r.yMax - thick, r.width, thick), col); // bottom
            FillRect(new Rect(r.x, r.y, thick, r.height), col); // left
            FillRect(new Rect(r.xMax - thick, r.y, thick, r.height), col); // right
        }

        /// <summary>
        /// Every solid shape tints the shared white texture through GUI.color and restores the
        /// previous colour afterwards.
        /// </summary>
        private static void FillRect(Rect r, Color col)
        {
            // Created on first use and kept for later calls.
            if (_whiteTex == null)
            {
                _whiteTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _whiteTex.SetPixel(0, 0, Color.white);
                _whiteTex.Apply();
            }

            Color oldCol = GUI.color;
            GUI.color = col;
            GUI.DrawTexture(r, _whiteTex);
            GUI.color = oldCol;
        }

        /// <summary>
        /// _whiteTex is filled lazily by FillRect; the styles below are built and replaced by
        /// EnsureStyles.
        /// </summary>
        private static Texture2D _whiteTex;
        private static GUIStyle _headerStyle;
        private static GUIStyle _bigMetricStyle;
        private static GUIStyle _subMetricStyle;
        private static GUIStyle _badgeStyle;
        private static GUIStyle _subjectStyle;
        private static GUIStyle _commentHandleStyle;
        private static GUIStyle _commentBodyStyle;
        private static GUIStyle _beaconStyle;

        /// <summary>
        /// All palette colours are translucent; fades multiply a copy's alpha and leave these
        /// fields unchanged.
        /// </summary>
        private static readonly Color BgPanelDark = new Color(0.040f, 0.055f, 0.070f, 0.80f);
        private static readonly Color BgCardDark = new Color(0.05f, 0.07f, 0.09f, 0.74f);
        private static readonly Color BorderSubtle = new Color(0.75f, 0.86f, 0.92f, 0.22f);
        private static readonly Color RecRed = new Color(1f, 0.24f, 0.24f, 0.96f);
        private static readonly Color StandbyAmber = new Color(1f, 0.76f, 0.22f, 0.94f);
        private static readonly Color QuotaGreen = new Color(0.24f, 0.95f, 0.58f, 0.96f);
        private static readonly Color PaceCyan = new Color(0.32f, 0.88f, 0.98f, 0.95f);
        private static readonly Color SaturatedRed = new Color(1f, 0.36f, 0.32f, 0.92f);
        private static readonly Color NightShotEmerald = new Color(0.32f, 0.98f, 0.62f, 0.92f);
        private static readonly Color HairlineGrid = new Color(0.88f, 0.95f, 0.98f, 0.13f);
        private static readonly Color CornerBracketColor = new Color(0.92f, 0.97f, 1f, 0.42f);

        private static void EnsureStyles()
        {
            // For example, a HudScale of 1.234 gives key 123; changes smaller than the rounding
            // step do not rebuild the styles.
            int currentScaleKey = Mathf.RoundToInt(Mathf.Clamp(ModSettings.HudScale, 0.7f, 1.5f) * 100f);
            // Rebuilds on the first call, when _headerStyle is still null, or when the key
            // differs.
            if (_headerStyle != null && _cachedScaleKey == currentScaleKey)
            {
                return;
            }
            _cachedScaleKey = currentScaleKey;

            float textScale = currentScaleKey / 100f;

            // Font sizes scale but have floors; at scale 0.7, 11 × 0.7 rounds to 8, which the
            // floor raises to 9.
            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * textScale)),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                wordWrap = false
            };
            _headerStyle.normal.textColor = new Color(0.90f, 0.95f, 0.98f, 0.95f);

            // richText is enabled so the money colour tag in the main stats line renders.
            _bigMetricStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(13, Mathf.RoundToInt(17f * textScale)),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                wordWrap = false
            };
            _bigMetricStyle.normal.textColor = Color.white;

            _subMetricStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * textScale)),
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                richText = true,
                wordWrap = false
            };
            _subMetricStyle.normal.textColor = new Color(0.78f, 0.86f, 0.92f, 0.92f);

            // Rich text is off, so tags in toast or grade text would show literally.
            _badgeStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * textScale)),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                richText = false
            };
            _badgeStyle.normal.textColor = new Color(0.98f, 0.88f, 0.42f, 0.98f);

            _subjectStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * textScale)),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                richText = false
            };
            _subjectStyle.normal.textColor = Color.white;

            _commentHandleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * textScale)),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false
            };
            _commentHandleStyle.normal.textColor = new Color(0.62f, 0.88f, 0.98f, 0.96f);

            // The body wraps within the card width and is anchored to the top-left.
            _commentBodyStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * textScale)),
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.UpperLeft,
                wordWrap = true
            };
            _commentBodyStyle.normal.textColor = new Color(0.95f, 0.97f, 0.99f, 0.96f);

            _beaconStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * textScale)),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false
            };
            _beaconStyle.normal.textColor = new Color(1f, 0.82f, 0.36f, 0.98f);
        }
    }
}
