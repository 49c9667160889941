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
        return true;
    }

    /// <summary>The host tells every client who holds each player slot (its client id, controlled, dead).</summary>
    void SendPlayers()
    {
        var network = NetworkManager.Singleton;
        using var writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp, 4096);
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        { writer.WriteValueSafe(p.actualClientId); writer.WriteValueSafe(p.isPlayerControlled); writer.WriteValueSafe(p.isPlayerDead); }
        foreach (var id in network.ConnectedClientsIds)
            if (id != network.LocalClientId) network.CustomMessagingManager.SendNamedMessage(PlayersMessage, id, writer);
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

    /// <summary>Writes the ship's credits, moon and the game version to the current save file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SaveGameValues()
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
        if (StartOfRound.Instance != null) ES3.Save("CurrentPlanetID", StartOfRound.Instance.currentLevelID, currentSaveFileName);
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
