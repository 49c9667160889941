// Stand-in for the game's own lobby and interface classes: GameNetworkManager (hosting, joining and the
// save file), HostSettings, MenuManager, HUDManager and IngamePlayerSettings.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class HostSettings
{
    public string lobbyName, lobbyTag;
    public bool isLobbyPublic;

    public HostSettings(string name, bool isPublic, string setTag = "")
    {
        lobbyName = name; isLobbyPublic = isPublic; lobbyTag = setTag;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; } = null!;
    public bool disableSteam = true, gameHasStarted;
    public int gameVersionNum = 1;
    public string currentSaveFileName = "SaveFile1.es3";
    public HostSettings lobbyHostSettings = new("Lobby", false);
    public PlayerControllerB localPlayerController = null!;

    private void Awake() => Instance = this;

    /// <summary>Hosts the lobby through the scene's NetworkManager; the ship then reads the save and seats the host.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartHost()
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.IsListening || !NetworkManager.Singleton.StartHost()) return;
        gameHasStarted = false;
        StartOfRound.Instance?.OnHostStarted();
        NetworkManager.Singleton.OnClientConnectedCallback += _ => SendPlayers();
        NetworkManager.Singleton.OnClientDisconnectCallback += _ => SendPlayers();
        NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler(LifeMessage, ReceiveLife);
    }

    const string PlayersMessage = "GameNetworkManager.Players";

    /// <summary>Joins the lobby at the transport's address and port; the host's player list then seats every player here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartClient()
    {
        var network = NetworkManager.Singleton;
        if (network == null || network.IsListening || !network.StartClient()) return false;
        gameHasStarted = false;
        network.CustomMessagingManager.RegisterNamedMessageHandler(PlayersMessage, ReceivePlayers);
        network.CustomMessagingManager.RegisterNamedMessageHandler(LifeMessage, ReceiveLife);
        return true;
    }

    const string LifeMessage = "GameNetworkManager.Life";
    readonly Dictionary<PlayerControllerB, bool> _seenDead = new();

    /// <summary>A player's death or revival seen here is sent on: by its owner to the host, by the host to every client.</summary>
    void Update()
    {
        var ship = StartOfRound.Instance;
        if (NetworkManager.Singleton is not { IsListening: true } network || ship == null) return;
        foreach (var p in ship.allPlayerScripts)
            if (!_seenDead.TryGetValue(p, out var seen)) _seenDead[p] = p.isPlayerDead;
            else if (seen != p.isPlayerDead && (network.IsServer || p.IsOwner)) SendLife(p);
    }

    /// <summary>Sends the player's slot, life and position (where a body lies, where a revived player stands).</summary>
    internal void SendLife(PlayerControllerB p)
    {
        var network = NetworkManager.Singleton;
        if (network is not { IsListening: true }) return;
        _seenDead[p] = p.isPlayerDead;
        using var writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp, 256);
        writer.WriteValueSafe(System.Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p)); writer.WriteValueSafe(p.isPlayerDead); writer.WriteValueSafe(p.transform.position);
        foreach (var id in network.Others) network.CustomMessagingManager.SendNamedMessage(LifeMessage, id, writer);
    }

    /// <summary>Another installation's death is played here (a body where the player fell); a revival is copied to every
    /// player but the local one, whom its own installation revives. The host sends the change on to its clients.</summary>
    void ReceiveLife(ulong sender, FastBufferReader reader)
    {
        var ship = StartOfRound.Instance;
        reader.ReadValueSafe(out int slot); reader.ReadValueSafe(out bool dead); reader.ReadValueSafe(out Vector3 at);
        var p = ship.allPlayerScripts[slot];
        if (!NetworkManager.Singleton.IsServer) _seenDead[p] = dead;
        if (dead == p.isPlayerDead || (!dead && p == localPlayerController)) return;
        if (!dead) { ship.Revive(p, at); return; }
        p.TeleportPlayer(at);
        p.KillPlayer(new Vector3());
    }

    /// <summary>The host tells every client who holds each player slot (its client id, controlled, dead).</summary>
    void SendPlayers()
    {
        var network = NetworkManager.Singleton;
        using var writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp, 4096);
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        { writer.WriteValueSafe(p.actualClientId); writer.WriteValueSafe(p.isPlayerControlled); writer.WriteValueSafe(p.isPlayerDead); }
        foreach (var id in network.Others) network.CustomMessagingManager.SendNamedMessage(PlayersMessage, id, writer);
    }

    void ReceivePlayers(ulong sender, FastBufferReader reader)
    {
        var network = NetworkManager.Singleton;
        var ship = StartOfRound.Instance;
        for (var slot = 0; slot < ship.allPlayerScripts.Length; slot++)
        {
            var p = ship.allPlayerScripts[slot];
            reader.ReadValueSafe(out p.actualClientId); reader.ReadValueSafe(out bool controlled); reader.ReadValueSafe(out p.isPlayerDead);
            if (controlled && !p.isPlayerControlled) p.TeleportPlayer(ship.playerSpawnPositions[slot % ship.playerSpawnPositions.Length].position);
            p.isPlayerControlled = controlled;
            p.NetworkObject.ChangeOwnership(p.actualClientId);
            if (controlled && p.actualClientId == network.LocalClientId) localPlayerController = p;
        }
    }

    /// <summary>Writes the ship's credits, moon, furniture and the game version to the current save file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SaveGameValues()
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
        if (StartOfRound.Instance != null) ES3.Save("CurrentPlanetID", StartOfRound.Instance.currentLevelID, currentSaveFileName);
        StartOfRound.Instance?.SaveUnlockables(currentSaveFileName);
        ES3.Save("FileGameVers", gameVersionNum, currentSaveFileName);
    }
}

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public GameObject menuButtons = null!, loadingScreen = null!;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; } = null!;
    public Settings settings = new();

    private void Awake() => Instance = this;

    public class Settings
    {
        public bool micEnabled = true;
    }
}

/// <summary>The player's screen: what it shows is kept in fields (and tips in a list) for the example host to print.</summary>
public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; } = null!;
    public Animator gameOverAnimator = null!;
    public bool hudHidden, spectateUIShown;
    public float cracksOnVisor;
    public int shownHealth = 100;
    public List<string> tips = new();

    private void Awake() => Instance = this;

    public void HideHUD(bool hide) => hudHidden = hide;
    public void RemoveSpectateUI() => spectateUIShown = false;
    public void SetCracksOnVisor(float amount) => cracksOnVisor = amount;
    public void UpdateHealthUI(int health, bool hurtPlayer = true) => shownHealth = health;
    public void DisplayTip(string headerText, string bodyText) => tips.Add(headerText + ": " + bodyText);
}
