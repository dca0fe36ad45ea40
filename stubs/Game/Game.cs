// Stand-in for the game's own classes that the plugin reads and hooks, in the global namespace as
// the game's assembly has them. The state lives in these objects; the host builds the scene.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Where the run is; the host sets it.</summary>
public enum GameScreen
{
    SplashScreen,
    MainMenu,
    LobbyMenu,
    Level,
}

public static class SemiFunc
{
    public static GameScreen CurrentScreen { get; set; } = GameScreen.SplashScreen;

    public static bool IsSplashScreen() => CurrentScreen == GameScreen.SplashScreen;

    public static bool IsMainMenu() => CurrentScreen == GameScreen.MainMenu;

    public static bool RunIsLobbyMenu() => CurrentScreen == GameScreen.LobbyMenu;

    public static bool RunIsLevel() => CurrentScreen == GameScreen.Level;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static List<LevelPoint> LevelPointGetWithinDistance(Vector3 position, float minDistance, float maxDistance) =>
        Object.FindObjectsOfType<LevelPoint>().Where(p =>
        {
            float distance = Vector3.Distance(position, p.transform.position);
            return distance >= minDistance && distance <= maxDistance;
        }).ToList();

    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsOfType<PlayerAvatar>().ToList();

    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetList().FirstOrDefault(p => p.isLocal);

    /// <summary>Walls and floors stand on the default layer, 0.</summary>
    public static LayerMask LayerMaskGetVisionObstruct() => 1 << 0;
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public bool isDisabled;
    public bool isCrouching;
    public PlayerAvatarVisuals playerAvatarVisuals;

    /// <summary>Places the avatar in the level; the game calls it once the level is built.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        isDisabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartCrouch() => isCrouching = true;
}

public sealed class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject meshParent;
}

public sealed class LevelGenerator : MonoBehaviour
{
    /// <summary>Called when the level's rooms are all built.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone() => SemiFunc.CurrentScreen = GameScreen.Level;
}

public sealed class LevelPoint : MonoBehaviour
{
}

public sealed class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() => instance = this;
}

public sealed class EnemyParent : MonoBehaviour
{
    public GameObject EnableObject;
}
