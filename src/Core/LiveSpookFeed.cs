/*
 * Produces fake live viewer comments for the HUD from captured content frames. OnFramesCaptured
 * picks the highest-scoring frame, then enforces a global gap and a per-subject cooldown. It uses
 * the event's own generated text or a fallback line, and derives the viewer handle, emoticon and
 * likes from a counter-based seed. PushComment appends the result, merges a repeat of the newest
 * text and caps the list at MaxVisibleComments. PruneExpired drops comments older than
 * CommentLifetimeSeconds and must be given the same unscaled clock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpookScope.Core
{
    public sealed class LiveSpookComment
    {
        public string ViewerHandle = string.Empty;
        public string Text = string.Empty;
        public string Emoticon = ":O";
        public int Likes;
        /// <summary>
        /// Seconds into the clip, never negative.
        /// </summary>
        public float ClipTimestamp;
        public float CreatedUnscaledTime;
        /// <summary>
        /// True when the frame score is at least 15.
        /// </summary>
        public bool IsHighValueHighlight;
    }

    public static class CommentFeed
    {
        private static readonly string[] ViewerHandles = new[]
        {
            "spook_enjoyer99",
            "oldworld_watcher",
            "bell_diver_404",
            "vhs_fiend",
            "cryptid_tea",
            "nightshift_dan",
            "static_moth",
            "quota_chaser",
            "deep_kelp",
            "analog_ghost",
            "void_snack",
            "tape_worm_fan",
            "flashlight_rip",
            "oxy_zero",
            "divebell_vip",
            "pixel_phantom",
            "cursed_reel",
            "basement_crt",
            "lurker_77",
            "spooktube_mod"
        };

        private static readonly string[] Emoticons = new[]
        {
            ":O",
            "D:",
            ":)",
            ">:)",
            "o_o",
            "O_O",
            "x_x",
            ":/",
            ":D"
        };

        private static readonly List<LiveSpookComment> ActiveComments = new List<LiveSpookComment>(8);
        /// <summary>
        /// Keyed by event ID plus unique ID. Each value is the unscaled time of that subject's last
        /// comment.
        /// </summary>
        private static readonly Dictionary<(ushort, int), float> SubjectCooldowns = new Dictionary<(ushort, int), float>();

        public const float CommentLifetimeSeconds = 9.5f;
        public const int MaxVisibleComments = 5;

        /// <summary>
        /// Starts at -10 so the first call already clears the 2.2 s gap.
        /// </summary>
        private static float _lastAnyCommentTime = -10f;
        /// <summary>
        /// Clear resets neither this counter nor _lastAnyCommentTime.
        /// </summary>
        private static int _deterministicCounter = 0;

        public static IReadOnlyList<LiveSpookComment> Comments => ActiveComments;

        public static void Clear()
        {
            ActiveComments.Clear();
            SubjectCooldowns.Clear();
        }

        public static void PruneExpired(float currentUnscaledTime)
        {
            // Walks backwards so RemoveAt does not shift unvisited items past the index.
            for (int i = ActiveComments.Count - 1; i >= 0; i--)
            {
                if ((currentUnscaledTime - ActiveComments[i].CreatedUnscaledTime) > CommentLifetimeSeconds)
                {
                    ActiveComments.RemoveAt(i);
                }
            }
        }

        public static void OnFramesCaptured(IReadOnlyList<ContentEventFrame> frames, float currentUnscaledTime, int currentDay)
        {
            if (frames == null || frames.Count == 0)
                return;

            if ((currentUnscaledTime - _lastAnyCommentTime) < 2.2f)
                return;

            // A default frame has a null contentEvent. If no frame carries an event, the check
            // below returns.
            ContentEventFrame best = default;
            float bestScore = -1.0f;

            for (int i = 0; i < frames.Count; i++)
            {
                var f = frames[i];
                if (f.contentEvent == null)
                    continue;

                float score = f.GetScore();
                if (score > bestScore)
                {
                    bestScore = score;
                    best = f;
                }
            }

            // Scores at or below 0.05 produce no comment.
            if (best.contentEvent == null || bestScore <= 0.05f)
                return;

            ushort id = best.contentEvent.GetID();
            int uniqueId = best.contentEvent.GetUniqueID();
            var cooldownKey = (id, uniqueId);

            if (SubjectCooldowns.TryGetValue(cooldownKey, out float lastSubjectTime))
            {
                // A subject is skipped if it was commented on within the last 14 s. Times are
                // written only further down, so a skipped call does not restart the 2.2 s gap.
                if ((currentUnscaledTime - lastSubjectTime) < 14.0f)
                    return;
            }

            string rawComment = string.Empty;
            try
            {
                // Any exception from GenerateComment is swallowed and treated like empty text,
                // which leads to the fallback line.
                var generated = best.contentEvent.GenerateComment();
                if (generated != null && !string.IsNullOrWhiteSpace(generated.Text))
                {
                    rawComment = generated.Text.Trim();
                }
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(rawComment))
            {
                string subjectName = SubjectScanner.CleanSubjectName(best.contentEvent.GetType().Name);
                rawComment = $"DID YOU JUST SEE THAT {subjectName}?!";
            }

            SubjectCooldowns[cooldownKey] = currentUnscaledTime;
            _lastAnyCommentTime = currentUnscaledTime;

            // Example: counter 0, id 3, uniqueId 5 give a seed of 98. The viewer is 98 % 20 = 18,
            // "lurker_77". The emoticon is (98 / 7) % 9 = 5, "O_O". Base likes are 12 + 98 % 45 =
            // 20.
            int stableSeed = _deterministicCounter++ * 7919 + (id * 31) + uniqueId;
            int viewerIdx = Math.Abs(stableSeed) % ViewerHandles.Length;
            int emoticonIdx = Math.Abs(stableSeed / 7) % Emoticons.Length;

            int baseLikes = 12 + Math.Abs(stableSeed % 45);
            if (BigNumbers.Instance != null)
            {
                // The day is raised to at least 1. Likes become the projected views for the
                // tripled score divided by 18, plus 0 to 24 of seed jitter, clamped to 8..9999.
                int potentialViews = BigNumbers.GetScoreToViews(bestScore * 3.0f, Math.Max(1, currentDay));
                baseLikes = Mathf.Clamp((potentialViews / 18) + Math.Abs(stableSeed % 25), 8, 9999);
            }

            PushComment(new LiveSpookComment
            {
                ViewerHandle = ViewerHandles[viewerIdx],
                Emoticon = Emoticons[emoticonIdx],
                Text = rawComment,
                Likes = baseLikes,
                ClipTimestamp = Mathf.Max(0.0f, best.time),
                CreatedUnscaledTime = currentUnscaledTime,
                IsHighValueHighlight = bestScore >= 15.0f
            });
        }

        public static void PushComment(LiveSpookComment comment)
        {
            if (comment == null || string.IsNullOrWhiteSpace(comment.Text))
                return;

            // Suppress perfectly duplicate consecutive messages
            if (ActiveComments.Count > 0)
            {
                var last = ActiveComments[ActiveComments.Count - 1];
                if (string.Equals(last.Text, comment.Text, StringComparison.OrdinalIgnoreCase))
                {
                    // The new comment is dropped and the newest one gains a quarter of its likes,
                    // at least 3. Its creation time is kept, so it still expires on schedule.
                    last.Likes += Math.Max(3, comment.Likes / 4);
                    return;
                }
            }

            ActiveComments.Add(comment);

            while (ActiveComments.Count > MaxVisibleComments)
            {
                // Removes the oldest first, keeping the newest five.
                ActiveComments.RemoveAt(0);
            }
        }
    }
}
