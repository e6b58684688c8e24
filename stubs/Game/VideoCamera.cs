// Stand-in for the game's video camera and its recordings: a held camera follows its holder's
// view, zooms with the mouse wheel, drains film while recording and pushes what it sees.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Each Update while recording drains the tape by the frame time, collects a frame from every
/// content provider the lens can see, stamped with the tape time used so far, and pushes it into
/// the current ContentBuffer. Stopping pushes one empty frame to close every open streak, stores
/// that buffer as a Clip under the tape's Guid in RecordingsHandler, and starts a fresh buffer. A
/// tape that runs out stops the recording itself.
/// </summary>
public struct VideoHandle
{
    public Guid id;

    public VideoHandle(Guid id)
    {
        this.id = id;
    }
}

public sealed class VideoInfoEntry
{
    public VideoHandle videoID = new VideoHandle(Guid.NewGuid());
    public float maxTime = 90f;
    public float timeLeft = 90f;
    public bool isFlipped;

    public float GetPercentage() => timeLeft / maxTime;
}

public sealed class Clip
{
    private readonly ContentBuffer m_contentBuffer;

    public Clip(ContentBuffer contentBuffer)
    {
        m_contentBuffer = contentBuffer;
    }
}

public sealed class CameraRecording
{
    private readonly List<Clip> _clips = new List<Clip>();

    public void AddClip(Clip clip) => _clips.Add(clip);

    public List<Clip> GetAllClips() => _clips.ToList();
}

public static class RecordingsHandler
{
    private static readonly Dictionary<Guid, CameraRecording> Recordings = new Dictionary<Guid, CameraRecording>();

    public static bool TryGetRecording(VideoHandle handle, out CameraRecording recording) => Recordings.TryGetValue(handle.id, out recording);

    internal static CameraRecording GetOrCreate(VideoHandle handle)
    {
        if (!Recordings.TryGetValue(handle.id, out CameraRecording recording))
        {
            recording = new CameraRecording();
            Recordings[handle.id] = recording;
        }
        return recording;
    }
}

public class VideoCamera : MonoBehaviour
{
    private ContentBuffer contentBuffer = new ContentBuffer();
    private VideoInfoEntry m_recorderInfoEntry = new VideoInfoEntry();
    private float m_zoomLevel;
    private Camera m_camera;
    private float m_cameraFov = 70f;
    private Player _holder;

    public bool isHeldByMe => _holder != null && _holder == Player.localPlayer;

    public bool isHeld => _holder != null;

    public bool recording { get; private set; }

    public float ZoomLevel => m_zoomLevel;

    public Camera Lens => m_camera;

    public void Grab(Player holder) => _holder = holder;

    /// <summary>
    /// Left where it is; a camera that nobody holds stops recording.
    /// </summary>
    public void Drop()
    {
        _holder = null;
        SetRecording(false);
    }

    public void Flip() => m_recorderInfoEntry.isFlipped = !m_recorderInfoEntry.isFlipped;

    /// <summary>
    /// Stopping ends every streak and keeps the buffer as a clip of this camera's recording;
    /// the next take fills a new buffer. An empty tape does not start.
    /// </summary>
    public void SetRecording(bool on)
    {
        if (on == recording || (on && m_recorderInfoEntry.timeLeft <= 0f))
        {
            return;
        }

        recording = on;
        if (!on)
        {
            contentBuffer.PushFrame(new List<ContentEventFrame>());
            RecordingsHandler.GetOrCreate(m_recorderInfoEntry.videoID).AddClip(new Clip(contentBuffer));
            contentBuffer = new ContentBuffer();
        }
    }

    private void Awake()
    {
        var lens = new GameObject(name + " lens");
        lens.transform.SetParent(transform);
        m_camera = lens.AddComponent<Camera>();
    }

    private void Start()
    {
        m_camera.fieldOfView = m_cameraFov;
    }

    private void Update()
    {
        if (_holder != null)
        {
            transform.SetPositionAndRotation(_holder.transform.position, _holder.transform.rotation);
        }
        Quaternion lensRotation = m_recorderInfoEntry.isFlipped ? transform.rotation * Quaternion.Euler(0f, 180f, 0f) : transform.rotation;
        m_camera.transform.SetPositionAndRotation(transform.position, lensRotation);

        // One wheel notch zooms a tenth of the way; full zoom narrows the view to 30 degrees.
        if (isHeldByMe && GlobalInputHandler.CanTakeInput())
        {
            m_zoomLevel = Mathf.Clamp01(m_zoomLevel + Input.mouseScrollDelta.y * 0.1f);
        }
        m_camera.fieldOfView = Mathf.Lerp(m_cameraFov, 30f, m_zoomLevel);

        if (!recording)
        {
            return;
        }

        m_recorderInfoEntry.timeLeft = Mathf.Max(0f, m_recorderInfoEntry.timeLeft - Time.deltaTime);
        var frames = new List<ContentEventFrame>();
        float tapeTime = m_recorderInfoEntry.maxTime - m_recorderInfoEntry.timeLeft;
        foreach (ContentProvider provider in FindObjectsByType<ContentProvider>(FindObjectsSortMode.None).Where(p => p.IsSeenBy(m_camera)))
        {
            provider.GetContent(frames, 1f, m_camera, tapeTime);
        }
        contentBuffer.PushFrame(frames);

        if (m_recorderInfoEntry.timeLeft <= 0f)
        {
            SetRecording(false);
        }
    }

    private void OnDestroy()
    {
        Destroy(m_camera.gameObject);
    }
}
