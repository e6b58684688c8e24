// Stand-in for the game's world: players, the main camera, input gating, the day and the quota,
// and the lobby's surface flag. Values the host sets; no networking.
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player localPlayer;

    /// <summary>
    /// The local player's view is the main camera's view.
    /// </summary>
    private void Update()
    {
        if (this == localPlayer && MainCamera.instance != null)
        {
            MainCamera.instance.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    public Camera Cam { get; private set; }

    private void Awake()
    {
        instance = this;
        Cam = GetComponent<Camera>();
    }
}

public static class GlobalInputHandler
{
    /// <summary>
    /// True while the player types in chat or a text field has focus.
    /// </summary>
    public static bool IsTyping { get; set; }

    public static bool CanTakeInput() => !IsTyping;
}

public static class GameAPI
{
    public static int CurrentDay { get; set; } = 1;
}

public sealed class RoomStatsHolder
{
    public RoomStatsHolder(int currentDay, int currentQuota, int quotaToReach)
    {
        CurrentDay = currentDay;
        CurrentQuota = currentQuota;
        QuotaToReach = quotaToReach;
    }

    public int CurrentDay { get; }
    public int CurrentQuota { get; }
    public int QuotaToReach { get; }

    /// <summary>
    /// A quota runs 3 days: day 1 has 3 left, day 3 has 1, day 4 starts again at 3.
    /// </summary>
    public int GetDaysLeft() => 3 - ((CurrentDay - 1) % 3);
}

public static class SurfaceNetworkHandler
{
    public static RoomStatsHolder RoomStats { get; set; }
}

public class PhotonGameLobbyHandler : MonoBehaviour
{
    public static PhotonGameLobbyHandler Instance { get; private set; }

    public static bool IsSurface { get; set; }

    private void Awake()
    {
        Instance = this;
    }
}
