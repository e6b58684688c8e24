// Stand-in for the game's content scoring: events a camera films, the providers that give them,
// the buffer of a recording, and the BigNumbers asset that turns score into views and money.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

public sealed class Comment
{
    public Comment(string text)
    {
        Text = text;
    }

    public string Text { get; }
}

public abstract class ContentEvent
{
    /// <summary>
    /// The kind of subject; with GetUniqueID it names one subject.
    /// </summary>
    public abstract ushort GetID();

    public abstract int GetUniqueID();

    /// <summary>
    /// What one filmed frame of this subject is worth.
    /// </summary>
    public abstract float GetContentValue();

    public abstract string GetName();

    public abstract Comment GenerateComment();
}

public sealed class MonsterContentEvent : ContentEvent
{
    private static readonly List<string> KnownNames = new List<string>();
    private readonly MonsterContentProvider _monster;

    public MonsterContentEvent(MonsterContentProvider monster)
    {
        _monster = monster;
    }

    /// <summary>
    /// One ID per monster name, from 100 up in the order the names are first seen.
    /// </summary>
    public override ushort GetID()
    {
        if (!KnownNames.Contains(_monster.name))
        {
            KnownNames.Add(_monster.name);
        }
        return (ushort)(100 + KnownNames.IndexOf(_monster.name));
    }

    public override int GetUniqueID() => _monster.GetInstanceID();

    public override float GetContentValue() => _monster.value;

    public override string GetName() => _monster.name;

    public override Comment GenerateComment() => new Comment("is that a " + _monster.name.ToLowerInvariant() + "?? RUN");
}

public sealed class PlayerContentEvent : ContentEvent
{
    private readonly Player _player;

    public PlayerContentEvent(Player player)
    {
        _player = player;
    }

    public override ushort GetID() => 1;

    public override int GetUniqueID() => _player.GetInstanceID();

    public override float GetContentValue() => 1f;

    public override string GetName() => "Crewmate";

    public override Comment GenerateComment() => new Comment(_player.name + " looks so calm lol");
}

public struct ContentEventFrame
{
    public ContentEvent contentEvent;
    public float time;

    public ContentEventFrame(ContentEvent contentEvent, float time)
    {
        this.contentEvent = contentEvent;
        this.time = time;
    }

    public float GetScore() => contentEvent.GetContentValue();
}

public abstract class ContentProvider : MonoBehaviour
{
    public abstract void GetContent(List<ContentEventFrame> contentEvents, float seenAmount, Camera camera, float time);

    /// <summary>
    /// In front of the camera, on its screen and within 40 m.
    /// </summary>
    public bool IsSeenBy(Camera camera)
    {
        Vector3 p = camera.WorldToScreenPoint(transform.position);
        return p.z > 0f && p.x >= 0f && p.x <= Screen.width && p.y >= 0f && p.y <= Screen.height
            && Vector3.Distance(camera.transform.position, transform.position) <= 40f;
    }
}

public class MonsterContentProvider : ContentProvider
{
    public float value;

    public override void GetContent(List<ContentEventFrame> contentEvents, float seenAmount, Camera camera, float time)
    {
        contentEvents.Add(new ContentEventFrame(new MonsterContentEvent(this), time));
    }
}

public class PlayerContentProvider : ContentProvider
{
    public override void GetContent(List<ContentEventFrame> contentEvents, float seenAmount, Camera camera, float time)
    {
        contentEvents.Add(new ContentEventFrame(new PlayerContentEvent(GetComponent<Player>()), time));
    }
}

public class ContentBuffer
{
    public List<BufferedContent> buffer = new List<BufferedContent>();
    private readonly Dictionary<UniqueContent, Streak> currentStreaks = new Dictionary<UniqueContent, Streak>();

    /// <summary>
    /// One recorded frame: each subject in it extends its streak, and the streak of each subject
    /// no longer in view ends as one buffered clip.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PushFrame(List<ContentEventFrame> frames)
    {
        var seen = new HashSet<UniqueContent>();
        foreach (ContentEventFrame frame in frames)
        {
            var key = new UniqueContent(frame.contentEvent.GetID(), frame.contentEvent.GetUniqueID());
            seen.Add(key);
            if (!currentStreaks.TryGetValue(key, out Streak streak))
            {
                streak = new Streak();
                currentStreaks[key] = streak;
            }
            streak.Add(new BufferedContent(frame, frame.GetScore()));
        }

        foreach (UniqueContent ended in currentStreaks.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            buffer.Add(currentStreaks[ended].ToClip());
            currentStreaks.Remove(ended);
        }
    }

    public class BufferedContent
    {
        public ContentEventFrame frame;
        public float score;

        public BufferedContent(ContentEventFrame frame, float score)
        {
            this.frame = frame;
            this.score = score;
        }
    }

    public struct UniqueContent
    {
        public ushort contentID;
        public int instanceID;

        public UniqueContent(ushort contentID, int instanceID)
        {
            this.contentID = contentID;
            this.instanceID = instanceID;
        }
    }

    public class Streak
    {
        private readonly List<BufferedContent> content = new List<BufferedContent>();

        public void Add(BufferedContent frame) => content.Add(frame);

        /// <summary>
        /// The best frame, its score times the streak curve at the streak's length. For example,
        /// 60 frames worth 10 give one clip worth 20.
        /// </summary>
        public BufferedContent ToClip()
        {
            BufferedContent best = content.OrderByDescending(c => c.score).First();
            return new BufferedContent(best.frame, best.score * SingletonAsset<BigNumbers>.Instance.streakCurve.Evaluate(content.Count));
        }
    }
}

public class BigNumbers : SingletonAsset<BigNumbers>
{
    public int MaxSameEventType = 3;

    /// <summary>
    /// A streak's multiplier by its length in frames: 1 for one frame, 2 at one second, 4 at five.
    /// </summary>
    public AnimationCurve streakCurve = new AnimationCurve(new Keyframe(1f, 1f), new Keyframe(60f, 2f), new Keyframe(300f, 4f));

    /// <summary>
    /// 12 views a point, 15% more each day after the first: score 20 on day 1 gives 240, on day 3
    /// gives 312.
    /// </summary>
    public static int GetScoreToViews(float score, int day) => Mathf.RoundToInt(score * 12f * (1f + 0.15f * (day - 1)));

    /// <summary>
    /// A tenth of the views in money: score 20 on day 1 gives 24.
    /// </summary>
    public static int GetMoneyFromScore(float score, int day) => GetScoreToViews(score, day) / 10;

    /// <summary>
    /// 1000 views for the first quota and 1500 more for each one met after it.
    /// </summary>
    public static int GetQuota(int quotasMet) => 1000 + 1500 * quotasMet;
}

namespace Zorro.Core
{
    /// <summary>
    /// The game's single instance of an asset, loaded on first use.
    /// </summary>
    public abstract class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        private static T _instance;

        public static T Instance => _instance ??= CreateInstance<T>();
    }
}
