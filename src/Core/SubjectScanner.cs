/*
 * Finds up to four recordable subjects near the middle of the main view while the local player
 * holds a video camera, and keeps them in one shared static list for drawing. UpdateTargets does a
 * full raycast scan at most once every 0.12 seconds of unscaled time. Calls in between only
 * reproject the stored world positions to the screen and drop targets that have moved behind the
 * camera. Each hit is traced up to its ContentProvider and scored by asking the provider for its
 * current content frames. It is then matched to the per-subject clip counts in the telemetry
 * snapshot's SubjectMap, so the counts shown are whatever that snapshot last held.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Zorro.Core;

namespace SpookScope.Core
{
    /// <summary>
    /// One subject found by a scan: who it is, where to draw its bracket, and how many of its
    /// clips the tape already counts. A struct, so a refresh copies it, edits it and stores it back.
    /// </summary>
    public struct TrackedSubjectTarget
    {
        /// <summary>
        /// Already passed through CleanSubjectName, so it is always upper case.
        /// </summary>
        public string DisplayName;
        public ushort ContentId;
        /// <summary>
        /// Unique id of the best content event, or the provider's Unity instance id when the
        /// provider yielded no event; with ContentId it forms the SubjectMap key.
        /// </summary>
        public int InstanceId;
        public Vector3 WorldPosition;
        /// <summary>
        /// GUI coordinates: y is Screen.height minus the screen y, so the origin is top-left.
        /// </summary>
        public Vector2 ScreenPositionGui;
        public float DistanceMeters;
        /// <summary>
        /// Accepted clips for this subject as counted by the last tape evaluation, out of MaxClips.
        /// </summary>
        public int AcceptedClips;
        public int MaxClips;
        public bool IsActivelyScoring;
        /// <summary>
        /// True once AcceptedClips reaches MaxClips, unless a streak on this subject is running
        /// while recording.
        /// </summary>
        public bool IsSaturated;
        /// <summary>
        /// Value of the best content event in the one probed frame, or 0 when there was none.
        /// </summary>
        public float SingleFrameRawValue;
    }

    public static class SubjectScanner
    {
        /// <summary>
        /// Case-insensitive table from event type names to labels; a hit here skips the generic
        /// cleanup below.
        /// </summary>
        private static readonly Dictionary<string, string> FriendlyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"BarnacleBallContentEvent", "BARNACLE BALL"},
            {"BigSlapAgroContentEvent", "BIG SLAP [AGGRO]"},
            {"BigSlapPeacefulContentEvent", "BIG SLAP"},
            {"BlackHoleBotContentEvent", "BLACK HOLE DRONE"},
            {"BombContentEvent", "TIMEBOMB"},
            {"BombsContentEvent", "BOMB CLUSTER"},
            {"CamCreepContentEvent", "CAM CREEP"},
            {"DogContentEvent", "GUN DOG"},
            {"EarContentEvent", "LISTENER EAR"},
            {"EyeGuyContentEvent", "EYE GUY"},
            {"FireMonsterContentEvent", "FLAMETHROWER"},
            {"FlickerContentEvent", "FLICKER"},
            {"GoodCatchContentEvent", "CLUTCH CATCH"},
            {"HarpoonerContentEvent", "HARPOONER"},
            {"InterviewEvent", "CREW INTERVIEW"},
            {"JelloContentEvent", "JELLO SLIME"},
            {"KnifoContentEvent", "KNIFO"},
            {"LarvaContentEvent", "CENTIPEDE LARVA"},
            {"MimeContentEvent", "MIME"},
            {"MouthContentEvent", "SCREAMER MOUTH"},
            {"PlayerContentEvent", "CREWMATE"},
            {"PlayerDeadContentEvent", "FALLEN DIVER"},
            {"PlayerEmoteContentEvent", "CREW EMOTE"},
            {"PlayerFallingContentEvent", "DIVER FALLING"},
            {"PlayerHoldingMicContentEvent", "REPORTER MIC"},
            {"PlayerRagdollContentEvent", "DIVER RAGDOLL"},
            {"PlayerShroomContentEvent", "INFECTED DIVER"},
            {"PlayerTookDamageContentEvent", "DIVER INJURED"},
            {"PlayerWearingHatContentEvent", "STYLISH HAT"},
            {"PropContentEvent", "OLD WORLD PROP"},
            {"PuffoContentEvent", "PUFFO"},
            {"RobotButtonContentEvent", "LANDMINE BOT"},
            {"SlurperContentEvent", "CEILING SLURPER"},
            {"SnailSpawnerContentEvent", "SNAIL SPAWNER"},
            {"SnatchoContentEvent", "SNATCHO"},
            {"SpiderContentEvent", "WEB SPIDER"},
            {"StreamerContentEvent", "ROGUE STREAMER"},
            {"ToolkitWhiskContentEvent", "IRON WHISK"},
            {"WalloContentEvent", "WALLO"},
            {"WeepingContentEvent", "IRON MAIDEN"},
            {"WeepingContentEventCaptured", "MAIDEN CAPTURE"},
            {"WeepingContentEventFail", "CAPTCHA FAILED"},
            {"WeepingContentEventSuccess", "CAPTCHA SOLVED"},
            {"WormContentEvent", "LINK WORM"},
            {"ZombieContentEvent", "SNAIL ZOMBIE"},
            {"ArtifactContentEvent", "RARE ARTIFACT"}
        };

        /// <summary>
        /// Shared result list; a full scan stores at most four entries.
        /// </summary>
        private static readonly List<TrackedSubjectTarget> ActiveTargets = new List<TrackedSubjectTarget>(8);
        /// <summary>
        /// Reused for every provider probe to avoid allocating; cleared before each GetContent
        /// call.
        /// </summary>
        private static readonly List<ContentEventFrame> TempProviderFrames = new List<ContentEventFrame>(8);
        /// <summary>
        /// Unscaled time of the last full scan; starts at 0.
        /// </summary>
        private static float _lastScanTime;

        /// <summary>
        /// The live list itself, so its contents change on each UpdateTargets call.
        /// </summary>
        public static IReadOnlyList<TrackedSubjectTarget> CurrentTargets => ActiveTargets;

        /// <summary>
        /// Returns an upper-case label, taken either from the table or from the name with known
        /// suffixes removed and split into words. For example, "BigMonsterContentProvider" loses
        /// "MonsterContentProvider", which leaves "Big", which becomes "BIG".
        /// </summary>
        public static string CleanSubjectName(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName))
            {
                return "UNKNOWN ENTITY";
            }

            string trimmed = rawName.Trim();
            if (FriendlyNames.TryGetValue(trimmed, out string display))
            {
                return display.ToUpperInvariant();
            }

            // Replace here is ordinal and case-sensitive, unlike the table lookup. The longer
            // suffixes go first because "ContentProvider" and "ContentEvent" are substrings of
            // them; removing "ContentEvent" first would turn "XContentEventProvider" into
            // "XProvider".
            string baseName = trimmed
                .Replace("ContentEventProvider", string.Empty)
                .Replace("MonsterContentProvider", string.Empty)
                .Replace("ContentProvider", string.Empty)
                .Replace("ContentEvent", string.Empty)
                .Replace("(Clone)", string.Empty)
                .Replace("Bot_", string.Empty)
                .Trim('_', ' ', '-');

            // A name made only of removed parts, such as "ContentEvent(Clone)", ends here.
            if (string.IsNullOrEmpty(baseName))
            {
                return "ANOMALY";
            }

            // The extra 6 leaves room for inserted spaces.
            var sb = new StringBuilder(baseName.Length + 6);
            for (int i = 0; i < baseName.Length; i++)
            {
                char c = baseName[i];
                // Underscores become a single space, never at the start and never doubled:
                // "Robot_Arm" gives "ROBOT ARM".
                if (c == '_')
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                    {
                        sb.Append(' ');
                    }
                    continue;
                }

                // A capital starts a new word when the letter before or after it is lower case, so
                // runs of capitals stay together: "EyeGuy" gives "EYE GUY" and "UFOShip" gives
                // "UFO SHIP".
                if (i > 0 && char.IsUpper(c))
                {
                    bool prevLower = char.IsLower(baseName[i - 1]);
                    bool nextLower = (i + 1 < baseName.Length) && char.IsLower(baseName[i + 1]);
                    if (prevLower || nextLower)
                    {
                        if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                        {
                            sb.Append(' ');
                        }
                    }
                }

                sb.Append(char.ToUpperInvariant(c));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Meant to run every frame. It either rebuilds ActiveTargets from a fresh scan or only
        /// moves the existing brackets.
        /// </summary>
        public static void UpdateTargets(VideoCamera heldCamera, TapeTelemetrySnapshot telemetry)
        {
            // No held camera or no main view camera means nothing to track, so the list is emptied
            // at once.
            if (heldCamera == null || !heldCamera.isHeldByMe || MainCamera.instance == null || MainCamera.instance.Cam == null)
            {
                ActiveTargets.Clear();
                return;
            }

            float now = Time.unscaledTime;
            // Unscaled time keeps the 0.12 s throttle running when the time scale changes; between
            // scans, clip counts and saturation stay as the last scan found them.
            if (now - _lastScanTime < 0.12f)
            {
                RefreshScreenPositions(MainCamera.instance.Cam);
                return;
            }
            _lastScanTime = now;

            ActiveTargets.Clear();
            Camera viewCam = MainCamera.instance.Cam;
            Vector3 camPos = viewCam.transform.position;
            Vector3 camForward = viewCam.transform.forward;

            // Same fallback of 5 as TapeEvaluator uses, so the cap shown here matches the cap used
            // for scoring.
            int maxRepeats = SingletonAsset<BigNumbers>.Instance != null && SingletonAsset<BigNumbers>.Instance.MaxSameEventType > 0
                ? SingletonAsset<BigNumbers>.Instance.MaxSameEventType
                : 5;

            // One target per provider, even when several rays hit the same subject.
            var encounteredProviders = new HashSet<ContentProvider>();
            // Nine viewport points: the centre first, then a cross at ±0.12, then four points
            // toward the corners. Earlier points win when the four-target cap is reached.
            Span<Vector2> samples = stackalloc Vector2[]
            {
                new Vector2(0.5f, 0.5f), new Vector2(0.38f, 0.5f), new Vector2(0.62f, 0.5f),
                new Vector2(0.5f, 0.38f), new Vector2(0.5f, 0.62f), new Vector2(0.35f, 0.36f),
                new Vector2(0.65f, 0.36f), new Vector2(0.35f, 0.64f), new Vector2(0.65f, 0.64f)
            };

            // Stops at four targets even if sample points remain.
            for (int i = 0; i < samples.Length && ActiveTargets.Count < 4; i++)
            {
                Ray ray = viewCam.ViewportPointToRay(new Vector3(samples[i].x, samples[i].y, 0f));
                // 32 m range, all layers, trigger colliders ignored.
                if (!Physics.Raycast(ray, out RaycastHit hit, 32f, ~0, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                if (hit.collider == null)
                {
                    continue;
                }

                // Finds the provider on the hit object or a parent; Add returns false for a
                // provider already handled this scan.
                ContentProvider provider = hit.collider.GetComponentInParent<ContentProvider>();
                if (provider == null || !encounteredProviders.Add(provider))
                {
                    continue;
                }

                // Skips the local player's own body unless the camera is flipped to selfie mode.
                if (!telemetry.IsSelfieFlipped && Player.localPlayer != null && provider.transform.IsChildOf(Player.localPlayer.transform))
                {
                    continue;
                }

                // The bracket and the distance use the collider's bounds centre, not the ray's hit
                // point.
                Vector3 worldPos = hit.collider.bounds.center;
                float dist = Vector3.Distance(camPos, worldPos);
                
                // Drops subjects whose centre lies more than about 75.5° off the view axis (cosine
                // 0.25); a large collider can be hit near the middle yet have its centre far to
                // the side.
                if (Vector3.Dot(camForward, (worldPos - camPos).normalized) < 0.25f)
                {
                    continue;
                }

                TempProviderFrames.Clear();
                ContentEvent bestContent = null;
                try
                {
                    // Any exception ends the probe early, and the provider is still listed with
                    // whatever was found, possibly the fallbacks below.
                    provider.GetContent(TempProviderFrames, 1f, viewCam, 0f);
                    for (int f = 0; f < TempProviderFrames.Count; f++)
                    {
                        ContentEvent ce = TempProviderFrames[f].contentEvent;
                        // The highest GetContentValue wins; on a tie the earlier frame is kept.
                        if (ce != null && (bestContent == null || ce.GetContentValue() > bestContent.GetContentValue()))
                        {
                            bestContent = ce;
                        }
                    }
                }
                catch { }

                // Without an event: content id 0, the provider's instance id, value 0, and the
                // provider's type name as the label source.
                ushort contentId = bestContent != null ? bestContent.GetID() : (ushort)0;
                int instanceId = bestContent != null ? bestContent.GetUniqueID() : provider.GetInstanceID();
                float rawValue = bestContent != null ? bestContent.GetContentValue() : 0f;
                string displayName = bestContent != null && !string.IsNullOrWhiteSpace(bestContent.GetName())
                    ? bestContent.GetName()
                    : (bestContent != null ? bestContent.GetType().Name : provider.GetType().Name);

                // A crewmate frame worth under 5 is kept only when it would be the first target.
                if (bestContent is PlayerContentEvent && ActiveTargets.Count > 0 && rawValue < 5f)
                {
                    continue;
                }

                // A missing key leaves the default struct: zero clips and no active streak.
                telemetry.SubjectMap.TryGetValue((contentId, instanceId), out SubjectSaturationInfo sat);
                int acceptedNow = sat.AcceptedClipCount;
                bool isScoringNow = sat.HasActiveStreak && telemetry.IsRecording;
                // With a cap of 5 and 5 clips accepted, the subject is saturated unless it has an
                // active streak and the camera is recording.
                bool isSaturated = acceptedNow >= maxRepeats && !isScoringNow;

                Vector3 screenPt = viewCam.WorldToScreenPoint(worldPos);
                // Points behind the camera or within 0.1 of it give no usable screen position; the
                // refresh applies the same cutoff.
                if (screenPt.z <= 0.1f)
                {
                    continue;
                }

                ActiveTargets.Add(new TrackedSubjectTarget
                {
                    DisplayName = CleanSubjectName(displayName),
                    ContentId = contentId,
                    InstanceId = instanceId,
                    WorldPosition = worldPos,
                    ScreenPositionGui = new Vector2(screenPt.x, Screen.height - screenPt.y),
                    DistanceMeters = dist,
                    AcceptedClips = acceptedNow,
                    MaxClips = maxRepeats,
                    IsActivelyScoring = isScoringNow,
                    IsSaturated = isSaturated,
                    SingleFrameRawValue = rawValue
                });
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that are still to be visited.
        /// </summary>
        private static void RefreshScreenPositions(Camera viewCam)
        {
            for (int i = ActiveTargets.Count - 1; i >= 0; i--)
            {
                TrackedSubjectTarget tgt = ActiveTargets[i];
                Vector3 screenPt = viewCam.WorldToScreenPoint(tgt.WorldPosition);
                if (screenPt.z <= 0.1f)
                {
                    ActiveTargets.RemoveAt(i);
                }
                else
                {
                    tgt.ScreenPositionGui = new Vector2(screenPt.x, Screen.height - screenPt.y);
                    // The list indexer returns a copy of the struct, so the edited copy must be
                    // stored back.
                    ActiveTargets[i] = tgt;
                }
            }
        }
    }
}
