/*
 * Estimates what the footage on a camera is worth and fills a TapeTelemetrySnapshot for display.
 * Scores come from the content buffers of the clips saved for the camera's recording plus the
 * camera's live buffer, read by field name through reflection. Each buffered frame becomes one
 * candidate, and each running streak becomes one candidate scaled by the streak curve.
 * ComputeCappedTapeScore sums the candidates from the highest score down, counting each subject
 * (content id plus instance id) at most MaxSameEventType times, and records per-subject counts
 * that SubjectScanner reads later. The sum is converted into views and money for the current day,
 * and a smoothed views-per-second rate and a letter grade are derived from it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace SpookScope.Core
{
    public readonly struct ScoredSubjectClip : IComparable<ScoredSubjectClip>
    {
        public readonly ushort ContentId;
        public readonly int InstanceId;
        public readonly float FinalScore;
        public readonly bool IsActiveStreak;
        public readonly int StreakFrameCount;

        /// <summary>
        /// Defaults describe a single buffered frame, not part of a streak.
        /// </summary>
        public ScoredSubjectClip(ushort contentId, int instanceId, float finalScore, bool isActiveStreak = false, int streakFrameCount = 1)
        {
            ContentId = contentId;
            InstanceId = instanceId;
            FinalScore = finalScore;
            IsActiveStreak = isActiveStreak;
            StreakFrameCount = streakFrameCount;
        }

        /// <summary>
        /// Compares other against this, so List.Sort puts the highest FinalScore first.
        /// </summary>
        public int CompareTo(ScoredSubjectClip other) => other.FinalScore.CompareTo(FinalScore);
    }

    public struct SubjectSaturationInfo
    {
        public ushort ContentId;
        public int InstanceId;
        public int AcceptedClipCount;
        public int MaxAllowedClips;
        public bool HasActiveStreak;
        public int ActiveStreakFrames;
        public float TotalScoreContributed;

        /// <summary>
        /// With no cap known the ratio is 1; with 3 of 5 clips accepted it is 0.6.
        /// </summary>
        public float SaturationRatio => MaxAllowedClips > 0 ? Mathf.Clamp01((float)AcceptedClipCount / MaxAllowedClips) : 1f;
        /// <summary>
        /// A subject is used up once it reaches the cap, unless a streak on it is still running.
        /// </summary>
        public bool IsDepleted => MaxAllowedClips > 0 && AcceptedClipCount >= MaxAllowedClips && !HasActiveStreak;
    }

    /// <summary>
    /// Mutable and meant to be reused between evaluations; fields not written in a given call keep
    /// their earlier values.
    /// </summary>
    public sealed class TapeTelemetrySnapshot
    {
        public bool HasActiveCamera;
        public bool IsHeldByLocalPlayer;
        public bool IsRecording;
        public bool IsSelfieFlipped;
        
        public float FilmSecondsRemaining;
        /// <summary>
        /// Defaults used until a recorder entry has been read.
        /// </summary>
        public float FilmSecondsMax = 90f;
        public float FilmPercentRemaining = 1f;

        public float RawCompositeScore;
        public int ProjectedViews;
        public int ProjectedMoney;

        public int CurrentQuotaViews;
        public int RequiredQuotaViews;
        public int CurrentDay = 1;
        public int DaysLeftInQuota = 3;
        /// <summary>
        /// Example: 1200 views already counted, 900 projected and 3000 required give 2100 combined,
        /// a ratio of 0.7, and the quota not yet met.
        /// </summary>
        public int CombinedViewsWithTape => CurrentQuotaViews + ProjectedViews;
        public float QuotaProgressRatio => RequiredQuotaViews > 0 ? ((float)CombinedViewsWithTape / RequiredQuotaViews) : 0f;
        public bool QuotaMetWithTape => RequiredQuotaViews > 0 && CombinedViewsWithTape >= RequiredQuotaViews;

        public float ViewsPerSecond;
        /// <summary>
        /// "—" means too little film used and no views to grade.
        /// </summary>
        public string EfficiencyGrade = "—";

        public int TotalClipsAccepted;
        /// <summary>
        /// Keyed by (ContentId, InstanceId); cleared and refilled by ComputeCappedTapeScore on each
        /// live evaluation.
        /// </summary>
        public readonly Dictionary<(ushort, int), SubjectSaturationInfo> SubjectMap = new Dictionary<(ushort, int), SubjectSaturationInfo>();
    }

    public static class TapeEvaluator
    {
        /// <summary>
        /// Looked up once by name; any lookup may be null, and each use goes through ?. so a
        /// missing field only skips that source.
        /// </summary>
        private static readonly FieldInfo CurrentStreaksField = AccessTools.Field(typeof(ContentBuffer), "currentStreaks");
        private static readonly FieldInfo StreakContentField = AccessTools.Field(typeof(ContentBuffer.Streak), "content");
        private static readonly FieldInfo ClipContentBufferField = AccessTools.Field(typeof(Clip), "m_contentBuffer");
        private static readonly FieldInfo CameraRecorderEntryField = AccessTools.Field(typeof(VideoCamera), "m_recorderInfoEntry");
        private static readonly FieldInfo CameraContentBufferField = AccessTools.Field(typeof(VideoCamera), "contentBuffer");

        private static readonly List<ScoredSubjectClip> ScratchCandidates = new List<ScoredSubjectClip>(128);
        /// <summary>
        /// The same buffer can be reached from several clips and from the camera; this set makes it
        /// count once.
        /// </summary>
        private static readonly HashSet<ContentBuffer> VisitedBuffers = new HashSet<ContentBuffer>();

        /// <summary>
        /// State for the views-per-second smoothing, shared across calls.
        /// </summary>
        private static float _lastSnapshotTime;
        private static int _lastViewsSample;
        private static float _smoothedViewsPerSec;

        /// <summary>
        /// Greedy cap. With a cap of 2 and candidates A:10, A:8, A:6, B:3, it accepts 10, 8 and 3,
        /// returns 21 with acceptedCount 3, and skips A's 6. It returns 0 for a null or empty list
        /// or a cap of 0 or less.
        /// </summary>
        public static float ComputeCappedTapeScore(
            IReadOnlyList<ScoredSubjectClip> rawClips,
            int maxSameEventType,
            Dictionary<(ushort, int), SubjectSaturationInfo> saturationOut,
            out int acceptedCount)
        {
            // Cleared even on the early return, so no stale counts survive.
            saturationOut?.Clear();
            acceptedCount = 0;
            if (rawClips == null || rawClips.Count == 0 || maxSameEventType <= 0)
            {
                return 0f;
            }

            var sorted = new List<ScoredSubjectClip>(rawClips.Count);
            for (int i = 0; i < rawClips.Count; i++)
            {
                // Candidates with zero or negative scores are dropped before sorting.
                if (rawClips[i].FinalScore > 0f)
                {
                    sorted.Add(rawClips[i]);
                }
            }
            sorted.Sort();

            var counts = new Dictionary<(ushort, int), int>();
            float accepted = 0f;

            for (int i = 0; i < sorted.Count; i++)
            {
                ScoredSubjectClip clip = sorted[i];
                var key = (clip.ContentId, clip.InstanceId);
                counts.TryGetValue(key, out int used);
                // An over-cap clip adds no score, but a streak still flags the subject as active;
                // the entry already exists because earlier clips filled it.
                if (used >= maxSameEventType)
                {
                    if (saturationOut != null && clip.IsActiveStreak && saturationOut.TryGetValue(key, out SubjectSaturationInfo satExisting))
                    {
                        satExisting.HasActiveStreak = true;
                        satExisting.ActiveStreakFrames = Math.Max(satExisting.ActiveStreakFrames, clip.StreakFrameCount);
                        saturationOut[key] = satExisting;
                    }
                    continue;
                }

                used++;
                counts[key] = used;
                accepted += clip.FinalScore;
                acceptedCount++;

                if (saturationOut != null)
                {
                    // A missing key starts from the default struct before its fields are set.
                    saturationOut.TryGetValue(key, out SubjectSaturationInfo sat);
                    sat.ContentId = clip.ContentId;
                    sat.InstanceId = clip.InstanceId;
                    sat.MaxAllowedClips = maxSameEventType;
                    sat.AcceptedClipCount = used;
                    sat.TotalScoreContributed += clip.FinalScore;
                    if (clip.IsActiveStreak)
                    {
                        sat.HasActiveStreak = true;
                        sat.ActiveStreakFrames = Math.Max(sat.ActiveStreakFrames, clip.StreakFrameCount);
                    }
                    saturationOut[key] = sat;
                }
            }

            return accepted;
        }

        /// <summary>
        /// Converts projected views into views per minute of film used and divides by the larger of
        /// 1000 and the quota. Example: 1800 views in 60 s is 1800 per minute; against a quota of
        /// 3000 that gives 0.6, which is grade B.
        /// </summary>
        public static string ComputeEfficiencyGrade(int projectedViews, int requiredQuota, float filmUsedSeconds)
        {
            if (filmUsedSeconds < 1.5f && projectedViews <= 0)
            {
                return "—";
            }
            float quotaCap = Math.Max(1000f, requiredQuota);
            // The 5 s floor stops the first seconds of film from producing huge rates.
            float viewsPerSec = (projectedViews / Math.Max(5f, filmUsedSeconds)) * 60f;
            float ratio = viewsPerSec / quotaCap;

            if (ratio >= 1.35f) return "S+";
            if (ratio >= 1.00f) return "S";
            if (ratio >= 0.72f) return "A";
            if (ratio >= 0.45f) return "B";
            if (ratio >= 0.22f) return "C";
            return "D";
        }

        /// <summary>
        /// Examples: 1234567 gives "1.23M", 45678 gives "45.7K", 1234 gives "1.23K", and -50 gives
        /// "-50". The invariant culture always uses a dot as the decimal separator.
        /// </summary>
        public static string FormatViewsCompact(int views)
        {
            int absV = Math.Abs(views);
            string sign = views < 0 ? "-" : string.Empty;
            if (absV >= 1000000)
            {
                return sign + (absV / 1000000f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "M";
            }
            if (absV >= 10000)
            {
                return sign + (absV / 1000f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "K";
            }
            if (absV >= 1000)
            {
                return sign + (absV / 1000f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "K";
            }
            return sign + absV.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Quota context is read first, so it is refreshed even when there is no camera.
        /// </summary>
        public static void EvaluateLiveCamera(VideoCamera camera, TapeTelemetrySnapshot targetSnapshot)
        {
            PopulateRoomQuotaContext(targetSnapshot);

            if (camera == null)
            {
                // Without a camera only these flags and the rate are reset; score, projections,
                // grade and SubjectMap keep their last values.
                targetSnapshot.HasActiveCamera = false;
                targetSnapshot.IsHeldByLocalPlayer = false;
                targetSnapshot.IsRecording = false;
                targetSnapshot.ViewsPerSecond = 0f;
                _smoothedViewsPerSec = 0f;
                return;
            }

            targetSnapshot.HasActiveCamera = true;
            targetSnapshot.IsHeldByLocalPlayer = camera.isHeldByMe;
            targetSnapshot.IsRecording = camera.recording;

            // With no entry, the selfie and film fields keep their previous or default values.
            VideoInfoEntry entry = CameraRecorderEntryField?.GetValue(camera) as VideoInfoEntry;
            if (entry != null)
            {
                targetSnapshot.IsSelfieFlipped = entry.isFlipped;
                // A max time of zero or less falls back to 90 s.
                targetSnapshot.FilmSecondsMax = entry.maxTime > 0f ? entry.maxTime : 90f;
                targetSnapshot.FilmSecondsRemaining = Mathf.Clamp(entry.timeLeft, 0f, targetSnapshot.FilmSecondsMax);
                targetSnapshot.FilmPercentRemaining = Mathf.Clamp01(entry.GetPercentage());
            }

            ScratchCandidates.Clear();
            VisitedBuffers.Clear();

            BigNumbers bn = SingletonAsset<BigNumbers>.Instance;
            AnimationCurve curve = bn != null ? bn.streakCurve : null;
            int maxRepeats = bn != null && bn.MaxSameEventType > 0 ? bn.MaxSameEventType : 5;

            // Saved clips are looked up only when the entry carries a video id.
            if (entry != null && entry.videoID.id != Guid.Empty)
            {
                // A failure while reading saved clips drops only those clips; the live buffer
                // below is still counted.
                try
                {
                    if (RecordingsHandler.TryGetRecording(entry.videoID, out CameraRecording rec) && rec != null)
                    {
                        List<Clip> clips = rec.GetAllClips();
                        if (clips != null)
                        {
                            for (int c = 0; c < clips.Count; c++)
                            {
                                Clip clip = clips[c];
                                if (clip == null)
                                {
                                    continue;
                                }
                                if (ClipContentBufferField?.GetValue(clip) is ContentBuffer persistedBuffer && VisitedBuffers.Add(persistedBuffer))
                                {
                                    CollectFromBuffer(persistedBuffer, curve, ScratchCandidates);
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // The live buffer comes after the saved ones and is skipped if it is the same object
            // as a clip's buffer.
            if (CameraContentBufferField?.GetValue(camera) is ContentBuffer liveBuffer && VisitedBuffers.Add(liveBuffer))
            {
                CollectFromBuffer(liveBuffer, curve, ScratchCandidates);
            }

            float score = ComputeCappedTapeScore(
                ScratchCandidates,
                maxRepeats,
                targetSnapshot.SubjectMap,
                out int acceptedCount);

            targetSnapshot.RawCompositeScore = score;
            targetSnapshot.TotalClipsAccepted = acceptedCount;

            // Views and money are projected only when the BigNumbers asset exists and the score is
            // above 0.001, using day 1 or later.
            if (bn != null && score > 0.001f)
            {
                int dayForScaling = Math.Max(1, targetSnapshot.CurrentDay);
                targetSnapshot.ProjectedViews = Math.Max(0, BigNumbers.GetScoreToViews(score, dayForScaling));
                targetSnapshot.ProjectedMoney = Math.Max(0, BigNumbers.GetMoneyFromScore(score, dayForScaling));
            }
            else
            {
                targetSnapshot.ProjectedViews = 0;
                targetSnapshot.ProjectedMoney = 0;
            }

            // Samples at most every 0.25 s. Example: projected views rise from 300 to 420 over 0.5
            // s, giving 240 per second; a smoothed 100 becomes 100 + 0.45 × 140 = 163. Drops count
            // as 0.
            float now = Time.unscaledTime;
            float dt = now - _lastSnapshotTime;
            if (dt >= 0.25f)
            {
                // A first sample or a gap of 3 s or more only records a new baseline.
                if (_lastSnapshotTime > 0f && dt < 3f && targetSnapshot.IsRecording)
                {
                    float instantVps = Math.Max(0f, (targetSnapshot.ProjectedViews - _lastViewsSample) / dt);
                    _smoothedViewsPerSec = Mathf.Lerp(_smoothedViewsPerSec, instantVps, 0.45f);
                }
                else if (!targetSnapshot.IsRecording)
                {
                    // While not recording, the rate halves toward 0 at each sample.
                    _smoothedViewsPerSec = Mathf.Lerp(_smoothedViewsPerSec, 0f, 0.5f);
                }
                _lastViewsSample = targetSnapshot.ProjectedViews;
                _lastSnapshotTime = now;
            }

            targetSnapshot.ViewsPerSecond = _smoothedViewsPerSec;
            // Film used is max minus remaining, and is never negative.
            float elapsed = Mathf.Max(0f, targetSnapshot.FilmSecondsMax - targetSnapshot.FilmSecondsRemaining);
            targetSnapshot.EfficiencyGrade = ComputeEfficiencyGrade(targetSnapshot.ProjectedViews, targetSnapshot.RequiredQuotaViews, elapsed);
        }

        /// <summary>
        /// Runs the same gathering and capping for any camera and day, with local collections, so
        /// the shared scratch list and the rate state are left untouched. Returns 0 without a
        /// camera or the BigNumbers asset.
        /// </summary>
        public static int EstimateQuickCameraViews(VideoCamera camera, int currentDay)
        {
            if (camera == null)
            {
                return 0;
            }
            BigNumbers bn = SingletonAsset<BigNumbers>.Instance;
            if (bn == null)
            {
                return 0;
            }

            var temp = new List<ScoredSubjectClip>(32);
            var visited = new HashSet<ContentBuffer>();
            AnimationCurve curve = bn.streakCurve;

            if (CameraRecorderEntryField?.GetValue(camera) is VideoInfoEntry entry && entry.videoID.id != Guid.Empty)
            {
                try
                {
                    if (RecordingsHandler.TryGetRecording(entry.videoID, out CameraRecording rec) && rec != null)
                    {
                        List<Clip> clips = rec.GetAllClips();
                        if (clips != null)
                        {
                            for (int i = 0; i < clips.Count; i++)
                            {
                                if (clips[i] == null)
                                {
                                    continue;
                                }
                                if (ClipContentBufferField?.GetValue(clips[i]) is ContentBuffer cb && visited.Add(cb))
                                {
                                    CollectFromBuffer(cb, curve, temp);
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            if (CameraContentBufferField?.GetValue(camera) is ContentBuffer liveBuffer && visited.Add(liveBuffer))
            {
                CollectFromBuffer(liveBuffer, curve, temp);
            }

            int maxRepeats = bn.MaxSameEventType > 0 ? bn.MaxSameEventType : 5;
            float score = ComputeCappedTapeScore(temp, maxRepeats, null, out _);
            if (score <= 0.001f)
            {
                return 0;
            }
            return Math.Max(0, BigNumbers.GetScoreToViews(score, Math.Max(1, currentDay)));
        }

        /// <summary>
        /// Adds one candidate for each buffered frame and one for each current streak to dest, and
        /// never clears it.
        /// </summary>
        private static void CollectFromBuffer(ContentBuffer contentBuffer, AnimationCurve streakCurve, List<ScoredSubjectClip> dest)
        {
            if (contentBuffer.buffer != null)
            {
                for (int i = 0; i < contentBuffer.buffer.Count; i++)
                {
                    ContentBuffer.BufferedContent bc = contentBuffer.buffer[i];
                    // Skips null entries and frames without an event.
                    if (bc?.frame.contentEvent != null)
                    {
                        ushort cid = bc.frame.contentEvent.GetID();
                        int ciid = bc.frame.contentEvent.GetUniqueID();
                        // Plain frames keep their buffered score unscaled.
                        dest.Add(new ScoredSubjectClip(cid, ciid, bc.score, false, 1));
                    }
                }
            }

            if (CurrentStreaksField?.GetValue(contentBuffer) is Dictionary<ContentBuffer.UniqueContent, ContentBuffer.Streak> streaks)
            {
                foreach (var kvp in streaks)
                {
                    ContentBuffer.Streak streak = kvp.Value;
                    if (streak == null)
                    {
                        continue;
                    }
                    if (!(StreakContentField?.GetValue(streak) is List<ContentBuffer.BufferedContent> bufContents) || bufContents.Count == 0)
                    {
                        continue;
                    }

                    // Multiplier taken from the curve at the streak length, or 1 without a curve.
                    // Example: frames scored 2, 5 and 3 with a curve value of 1.5 at 3 give a
                    // candidate of 7.5.
                    float multiplier = streakCurve != null ? streakCurve.Evaluate(bufContents.Count) : 1f;
                    float maxFrameInStreak = float.MinValue;
                    for (int s = 0; s < bufContents.Count; s++)
                    {
                        ContentBuffer.BufferedContent bc = bufContents[s];
                        if (bc == null)
                        {
                            continue;
                        }
                        float adjusted = bc.score * multiplier;
                        if (adjusted > maxFrameInStreak)
                        {
                            maxFrameInStreak = adjusted;
                        }
                    }

                    // A streak whose entries are all null stays at float.MinValue and is dropped,
                    // as are streaks with no positive score.
                    if (maxFrameInStreak > 0f)
                    {
                        // The subject key comes from the streak's dictionary key, not from its
                        // frames.
                        dest.Add(new ScoredSubjectClip(kvp.Key.contentID, kvp.Key.instanceID, maxFrameInStreak, true, bufContents.Count));
                    }
                }
            }
        }

        /// <summary>
        /// Room stats are preferred; otherwise the day comes from GameAPI and the quota is derived
        /// from it, and any failure falls back to fixed values.
        /// </summary>
        private static void PopulateRoomQuotaContext(TapeTelemetrySnapshot snapshot)
        {
            try
            {
                RoomStatsHolder stats = SurfaceNetworkHandler.RoomStats;
                if (stats != null)
                {
                    snapshot.CurrentQuotaViews = Math.Max(0, stats.CurrentQuota);
                    snapshot.RequiredQuotaViews = Math.Max(0, stats.QuotaToReach);
                    snapshot.CurrentDay = Math.Max(1, stats.CurrentDay);
                    snapshot.DaysLeftInQuota = Math.Max(0, stats.GetDaysLeft());
                    return;
                }
            }
            catch { }

            try
            {
                snapshot.CurrentDay = Math.Max(1, GameAPI.CurrentDay);
                // The quota is derived only when none is set yet, so a value from an earlier call
                // is kept.
                if (snapshot.RequiredQuotaViews <= 0 && SingletonAsset<BigNumbers>.Instance != null)
                {
                    // Every three days counts as one cycle: day 7 gives (7 − 1) / 3 = 2 cycles.
                    int quotaCyclesMet = Math.Max(0, (snapshot.CurrentDay - 1) / 3);
                    snapshot.RequiredQuotaViews = BigNumbers.GetQuota(quotaCyclesMet);
                }
            }
            catch
            {
                // Any failure resets the day to 1 and sets a quota of 3000 only if none is set
                // yet.
                snapshot.CurrentDay = 1;
                if (snapshot.RequiredQuotaViews <= 0)
                {
                    snapshot.RequiredQuotaViews = 3000;
                }
            }
        }
    }
}
