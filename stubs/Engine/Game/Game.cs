// Stand-in for the game the plugin runs in: its enemy base class, its round, HUD, network and round
// managers, and its player. Only what the plugin reads; their Update methods are the frame hooks the
// plugin patches.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public AudioSource creatureVoice;
    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
    public bool inSpecialAnimation;
    public Vector3 serverPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        serverPosition = transform.position;
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public GameObject explosionPrefab;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class HUDManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    public GameObject mapPropsContainer;

    private void Awake()
    {
        Instance = this;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
    }
}
