/*
 * Links the mod's host and clients over Netcode named messages. A client sends a LocalRequest as
 * Wire JSON to the server, and the server passes each request to GameRuntime.HandleRequest.
 * Publish encodes one LocalState and sends it to every other connected client, where OnState hands
 * it to GameRuntime.ReceiveLocalState. Voice travels on a third, unreliable channel as raw
 * fixed-size byte packets, and clients accept voice only from the server. The constructor
 * registers all three handlers by name, and Dispose unregisters those same names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DemonCompany.Shared.Contracts;
using DemonCompany.Shared.Networking;
using Unity.Netcode;

namespace DemonCompany.Mod;

/// <summary>
/// An entry in LocalState.Enemies, carried inside the JSON that the host publishes to clients.
/// </summary>
internal sealed class EnemyMarkerInfo
{
    public ulong NetworkId { get; set; }
    public SpawnOrigin Origin { get; set; }
    public string EnemyId { get; set; } = "";
}

/// <summary>
/// The host encodes this whole object in Publish, and clients decode it in OnState. Every
/// collection starts non-null, and a decoded payload replaces those defaults rather than adding to
/// them.
/// </summary>
internal sealed class LocalState
{
    public List<EnemyMarkerInfo> Enemies { get; set; } = new();
    public TeamView? View { get; set; }
    public bool Connected { get; set; }
    public bool Faulted { get; set; }
    public string Notice { get; set; } = "";
    public List<LocalEffect> Effects { get; set; } = new();
    public Dictionary<ulong, int> Lives { get; set; } = new();
    public Dictionary<ulong, string> TerminalCodes { get; set; } = new();
}

/// <summary>
/// Every request goes through Request. OnRequest handles an Action of "hello" itself by registering
/// the sender, and that request never reaches the runtime.
/// </summary>
internal sealed class LocalRequest
{
    /// <summary>
    /// Each new request gets a fresh GUID in format "N" (32 hex digits, no hyphens); decoding a
    /// payload overwrites it with the id the sender chose.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Action { get; set; } = "";
    public string Argument { get; set; } = "";
    public ulong Target { get; set; }
    public int Round { get; set; }
    public int Life { get; set; }
    public string EnemyId { get; set; } = "";
    public bool DirectEnemyKill { get; set; }
}

internal sealed class LocalNetwork : IDisposable
{
    /// <summary>
    /// Both ends must use identical names, because a handler registered under any other name never
    /// receives these messages.
    /// </summary>
    private const string RequestName = "DemonCompany.Request.1";
    private const string StateName = "DemonCompany.State.1";
    private const string VoiceName = "DemonCompany.Voice.1";
    private readonly NetworkManager _network;
    private readonly GameRuntime _runtime;
    /// <summary>
    /// Holds the local id from construction, plus every sender of a "hello" on the server. Repeated
    /// hellos add nothing to the set.
    /// </summary>
    public HashSet<ulong> ModClients { get; } = new();
    public LocalNetwork(NetworkManager network, GameRuntime runtime)
    {
        _network = network; _runtime = runtime;
        network.CustomMessagingManager.RegisterNamedMessageHandler(RequestName, OnRequest);
        network.CustomMessagingManager.RegisterNamedMessageHandler(StateName, OnState);
        network.CustomMessagingManager.RegisterNamedMessageHandler(VoiceName, OnVoice);
        ModClients.Add(network.LocalClientId);
        // A non-host announces itself once at construction, so the server can add it to
        // ModClients.
        if (!network.IsServer) Request(new LocalRequest { Action = "hello" });
    }
    private void OnRequest(ulong sender, FastBufferReader reader)
    {
        // Only the server processes requests; a client ignores anything that arrives on this
        // channel.
        if (!_network.IsServer) return;
        try
        {
            reader.ReadValueSafe(out string payload);
            // Payloads over 4096 characters are refused before JSON decoding. This throw, like any
            // decode failure, lands in the catch below, which only logs a warning.
            if (payload.Length > 4096) throw new InvalidDataException("Oversize local request.");
            var request = Wire.Decode<LocalRequest>(payload);
            if (request.Action == "hello") { ModClients.Add(sender); return; }
            _runtime.HandleRequest(sender, request);
        }
        catch (Exception exception) { _runtime.Log.LogWarning("Rejected local request: " + exception.Message); }
    }
    private void OnState(ulong sender, FastBufferReader reader)
    {
        // State is accepted only on a client and only from the server id; the host never handles
        // its own broadcast.
        if (sender != NetworkManager.ServerClientId || _network.IsServer) return;
        try { reader.ReadValueSafe(out string payload); _runtime.ReceiveLocalState(Wire.Decode<LocalState>(payload)); }
        catch (Exception exception) { _runtime.Log.LogError("Local state decode failed: " + exception.Message); }
    }
    public void Request(LocalRequest request)
    {
        // On the host, the request skips the network and goes straight to HandleRequest under the
        // host's own id, the same sender id that OnRequest would pass.
        if (_network.IsServer) { _runtime.HandleRequest(_network.LocalClientId, request); return; }
        Send(RequestName, NetworkManager.ServerClientId, Wire.Encode(request));
    }
    public void Publish(LocalState state)
    {
        if (!_network.IsServer) return;
        // The JSON is encoded once, and the same string is sent to each client except the host. If
        // the state is too large, Send throws before writing anything, and the exception leaves
        // Publish.
        string payload = Wire.Encode(state);
        foreach (ulong client in _network.ConnectedClientsIds)
            if (client != _network.LocalClientId) Send(StateName, client, payload);
    }
    private void Send(string channel, ulong target, string json)
    {
        // Reserves two bytes per UTF-16 character, plus room for the length prefix that
        // WriteValueSafe writes. For example, a 1000-character payload reserves 2008 bytes.
        // checked turns an int overflow into an OverflowException instead of a wrapped size.
        int capacity = checked(json.Length * 2 + 8);
        // A payload needing more than 1048576 bytes is refused with an exception rather than sent.
        if (capacity > 1048576) throw new InvalidDataException("Local state exceeds message limit.");
        using var writer = new FastBufferWriter(capacity, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(json);
        // Fragmented delivery lets a state larger than one transport packet arrive whole and in
        // order.
        _network.CustomMessagingManager.SendNamedMessage(channel, target, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }
    private void OnVoice(ulong sender, FastBufferReader reader)
    {
        // A voice message must be exactly VoicePacket.Size bytes; a message of any other length is
        // dropped without logging.
        if (reader.Length != VoicePacket.Size) return;
        byte[] bytes = new byte[VoicePacket.Size];
        reader.ReadBytesSafe(ref bytes, bytes.Length);
        // The server passes voice to the runtime along with the sender id. A client plays only
        // what the server sends, so all voice reaching clients comes through the host.
        if (_network.IsServer) _runtime.AcceptLocalVoice(sender, bytes);
        else if (sender == NetworkManager.ServerClientId) _runtime.PlayRemoteVoice(bytes);
    }
    public void SendVoice(ulong target, byte[] data)
    {
        // The buffer is sized exactly to the data. Unreliable delivery means a lost frame is
        // skipped, not resent.
        using var writer = new FastBufferWriter(data.Length, Unity.Collections.Allocator.Temp);
        writer.WriteBytesSafe(data);
        _network.CustomMessagingManager.SendNamedMessage(VoiceName, target, writer, NetworkDelivery.Unreliable);
    }
    public void Dispose()
    {
        // Returns early when there is no manager or messaging manager, so no unregister call is
        // made.
        if (_network == null || _network.CustomMessagingManager == null) return;
        _network.CustomMessagingManager.UnregisterNamedMessageHandler(RequestName);
        _network.CustomMessagingManager.UnregisterNamedMessageHandler(StateName);
        _network.CustomMessagingManager.UnregisterNamedMessageHandler(VoiceName);
    }
}
