/*
 * Calls TapeEvaluator, SubjectScanner, CommentFeed and ModSettings directly, with no game run.
 * CommentFeed and ModSettings are static and keep their state between tests. So the feed tests
 * clear the feed at both start and end, and the settings test sets the preset before cycling.
 */
using System.Collections.Generic;
using SpookScope.Config;
using SpookScope.Core;
using UnityEngine;
using Xunit;

namespace SpookScope.Tests
{
    /// <summary>
    /// The rules the jobs rest on, called directly.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void CappedTapeScoreTakesTheBestClipsUpToTheCapPerSubject()
        {
            // With a cap of 2, subject (1, 1) adds 5 + 4 and its 3 is left out, marking it
            // depleted. Subject (2, 9) adds only its 2, as the 0 and -4 clips are not accepted.
            // That gives 11 from 3 accepted clips.
            var clips = new List<ScoredSubjectClip>
            {
                new ScoredSubjectClip(1, 1, 5f), new ScoredSubjectClip(1, 1, 4f), new ScoredSubjectClip(1, 1, 3f),
                new ScoredSubjectClip(2, 9, 2f), new ScoredSubjectClip(2, 9, 0f), new ScoredSubjectClip(2, 9, -4f)
            };
            var saturation = new Dictionary<(ushort, int), SubjectSaturationInfo>();

            float score = TapeEvaluator.ComputeCappedTapeScore(clips, 2, saturation, out int accepted);

            Assert.Equal(11f, score);
            Assert.Equal(3, accepted);
            Assert.True(saturation[(1, 1)].IsDepleted);
            Assert.Equal(1, saturation[(2, 9)].AcceptedClipCount);
        }

        [Fact]
        public void StreakPastTheCapKeepsItsSubjectScoring()
        {
            var clips = new List<ScoredSubjectClip>
            {
                new ScoredSubjectClip(1, 1, 5f), new ScoredSubjectClip(1, 1, 4f), new ScoredSubjectClip(1, 1, 3f, true, 40)
            };
            var saturation = new Dictionary<(ushort, int), SubjectSaturationInfo>();

            float score = TapeEvaluator.ComputeCappedTapeScore(clips, 2, saturation, out _);

            Assert.Equal(9f, score);
            Assert.True(saturation[(1, 1)].HasActiveStreak);
            Assert.Equal(40, saturation[(1, 1)].ActiveStreakFrames);
            Assert.False(saturation[(1, 1)].IsDepleted);
        }

        /// <summary>
        /// Zero views give a dash, and a zero quota still yields a grade: A for 400 views.
        /// </summary>
        [Theory]
        [InlineData(0, 1000, 1f, "—")]
        [InlineData(820, 1000, 30f, "S+")]
        [InlineData(600, 1000, 30f, "S")]
        [InlineData(400, 0, 30f, "A")]
        [InlineData(250, 1000, 30f, "B")]
        [InlineData(30, 1000, 1f, "C")]
        [InlineData(100, 1000, 30f, "D")]
        public void EfficiencyGradeBands(int views, int quota, float filmUsed, string grade)
        {
            Assert.Equal(grade, TapeEvaluator.ComputeEfficiencyGrade(views, quota, filmUsed));
        }

        /// <summary>
        /// Below 1000 the count is printed whole. From 1000 up it takes three significant figures
        /// with K or M, and the sign is kept.
        /// </summary>
        [Theory]
        [InlineData(999, "999")]
        [InlineData(1500, "1.50K")]
        [InlineData(12345, "12.3K")]
        [InlineData(2500000, "2.50M")]
        [InlineData(-1500, "-1.50K")]
        public void CompactViewCounts(int views, string text)
        {
            Assert.Equal(text, TapeEvaluator.FormatViewsCompact(views));
        }

        /// <summary>
        /// Provider, Monster and event suffixes and (Clone) are dropped, and words are split at
        /// underscores and case changes. Player maps to CREWMATE. A name left empty gives ANOMALY,
        /// and a blank one gives UNKNOWN ENTITY.
        /// </summary>
        [Theory]
        [InlineData("PlayerContentEvent", "CREWMATE")]
        [InlineData("Big_ToothContentProvider(Clone)", "BIG TOOTH")]
        [InlineData("GhoulMonsterContentProvider", "GHOUL")]
        [InlineData("HTMLParser", "HTML PARSER")]
        [InlineData("ContentEvent(Clone)", "ANOMALY")]
        [InlineData(" ", "UNKNOWN ENTITY")]
        public void SubjectNameCleaning(string raw, string clean)
        {
            Assert.Equal(clean, SubjectScanner.CleanSubjectName(raw));
        }

        [Fact]
        public void CommentFeedMergesRepeatsKeepsFiveAndExpires()
        {
            CommentFeed.Clear();
            float now = Time.unscaledTime;
            CommentFeed.PushComment(new LiveSpookComment { Text = "woah", Likes = 40, CreatedUnscaledTime = now });
            // The same text in other case merges into the first comment instead of adding one, and
            // its likes become 43.
            CommentFeed.PushComment(new LiveSpookComment { Text = "WOAH", Likes = 8, CreatedUnscaledTime = now });
            Assert.Single(CommentFeed.Comments);
            Assert.Equal(43, CommentFeed.Comments[0].Likes);

            // Five more pushes leave five comments and push the merged one off the front, so
            // comment 1 comes first.
            for (int i = 1; i <= 5; i++)
            {
                CommentFeed.PushComment(new LiveSpookComment { Text = "comment " + i, CreatedUnscaledTime = now + i });
            }
            Assert.Equal(5, CommentFeed.Comments.Count);
            Assert.Equal("comment 1", CommentFeed.Comments[0].Text);

            // At now + 12 the comments made at now + 1 and now + 2 have expired, while those from
            // now + 3 on remain.
            CommentFeed.PruneExpired(now + 12f);
            Assert.Equal(new[] { "comment 3", "comment 4", "comment 5" }, System.Linq.Enumerable.Select(CommentFeed.Comments, c => c.Text));
            CommentFeed.Clear();
        }

        [Fact]
        public void CommentFeedFallsBackWhenTheGameGivesNoComment()
        {
            CommentFeed.Clear();
            var frames = new List<ContentEventFrame> { new ContentEventFrame(new SilentContentEvent(), 4f) };

            // GenerateComment returns null here, so the feed makes its own line from the subject
            // name in capitals.
            CommentFeed.OnFramesCaptured(frames, Time.unscaledTime + 3f, 1);

            Assert.Equal("DID YOU JUST SEE THAT SILENT?!", CommentFeed.Comments[CommentFeed.Comments.Count - 1].Text);
            CommentFeed.Clear();
        }

        [Fact]
        public void PresetCyclingAndHiddenToggleToast()
        {
            // Cycling runs Director, CompactBar, ViewfinderOnly, Director. ToggleHidden switches
            // to Hidden and back to the preset held before.
            ModSettings.CurrentPreset = HudPresetMode.Director;
            ModSettings.CyclePreset();
            Assert.Equal(HudPresetMode.CompactBar, ModSettings.CurrentPreset);
            Assert.Equal("HUD PRESET: COMPACTBAR", ModSettings.LastToastMessage);

            ModSettings.ToggleHidden();
            Assert.Equal(HudPresetMode.Hidden, ModSettings.CurrentPreset);
            Assert.Equal("HUD: HIDDEN", ModSettings.LastToastMessage);
            ModSettings.ToggleHidden();
            Assert.Equal(HudPresetMode.CompactBar, ModSettings.CurrentPreset);

            ModSettings.CyclePreset();
            Assert.Equal(HudPresetMode.ViewfinderOnly, ModSettings.CurrentPreset);
            ModSettings.CyclePreset();
            Assert.Equal(HudPresetMode.Director, ModSettings.CurrentPreset);

            // Cycling while hidden ends at Director here and gives its own toast.
            ModSettings.ToggleHidden();
            ModSettings.CyclePreset();
            Assert.Equal(HudPresetMode.Director, ModSettings.CurrentPreset);
            Assert.Equal("HUD PRESET: DIRECTOR", ModSettings.LastToastMessage);
        }

        /// <summary>
        /// A subject whose comment the game cannot make.
        /// </summary>
        private sealed class SilentContentEvent : ContentEvent
        {
            public override ushort GetID() => 7;

            public override int GetUniqueID() => 77;

            public override float GetContentValue() => 10f;

            public override string GetName() => "Silent";

            public override Comment GenerateComment() => null;
        }
    }
}
