/*
 * These are the data contracts shared by the mod and the coordinator, and every one of them is
 * passed through Wire's JSON form. A host sends a ClientMessage whose CommandKind says what
 * happened, with details in a single CommandBody. The coordinator replies with a ServerFrame
 * carrying the acknowledged sequence, the team's TeamView and the Delivery items still owed to
 * that team. Manifests, spawn events and positions nest inside those messages. Almost every
 * string, list and nested object has a non-null default, so fresh objects encode without nulls;
 * the exceptions are the nullable members.
 */
using System;
using System.Collections.Generic;

namespace DemonCompany.Shared.Contracts;

// Enums travel as numbers; each holds the engine's one name per meaning.
public enum MatchPhase { Lobby, Selection, Loading, Playing, Finished, Faulted }

/// <summary>
/// Because enums travel as numbers, a member added at the end keeps all existing values, whereas
/// inserting or reordering members changes what stored numbers decode to.
/// </summary>
public enum CommandKind
{
    RegisterRoster, Ready, SelectMoon, HostPrepared, RequestLaunch, Generation, GenerationAccepted,
    OfferPrepare, OfferConsumed, OfferCancelled, Purchase, Death, NaturalSpawn, DeliveryApplied,
    RoundFinished, Fault
}

public enum DeliveryKind { Launch, Generation, ConsumeOffering, ApplyUpgrade, Supplies, NaturalSpawn }

public enum ProductKind { Supplies, PermanentStamina, TemporaryStamina, Revive, TeleporterRetention }

public enum SpawnOrigin { Natural, Demon }

/// <summary>What a team's host sees of the match, built by MatchEngine.View.</summary>
public sealed class TeamView
{
    public string MatchId { get; set; } = "";
    public string Team { get; set; } = "";
    public MatchPhase Phase { get; set; }
    public int Round { get; set; }
    public bool FinishedOwnRound { get; set; }
    public bool GenerationVerified { get; set; }
    public bool CanLaunch { get; set; }
    /// <summary>
    /// -1 until a moon is set; MatchProbe's pickedMoon uses the same sentinel for "none yet".
    /// </summary>
    public int Moon { get; set; } = -1;
    public int Seed { get; set; }
    public ulong Demon { get; set; }
    public List<PlayerInfo> Players { get; set; } = [];
    public long Credits { get; set; }
    public bool TeleporterRetention { get; set; }
    public long OfferingTotal { get; set; }
    public long VisibleScore { get; set; }
    /// <summary>
    /// MatchProbe compares this with Team to decide whether its own team is choosing the moon.
    /// </summary>
    public string SelectionTeam { get; set; } = "";
    public string SelectionAction { get; set; } = "";
    public List<int> AvailableMoons { get; set; } = [];
    public List<ProductDefinition> Shop { get; set; } = [];
    public List<PurchaseRecord> Purchases { get; set; } = [];
    public List<UpgradeState> Upgrades { get; set; } = [];
    /// <summary>
    /// This is the only nullable list in the view, so null stays distinct from an empty list;
    /// MatchProbe's log prints nothing for a null Count.
    /// </summary>
    public List<TeamResult>? Results { get; set; }
}

/// <summary>The coordinator's answer: receipt, cumulative ack, view and the team's pending deliveries.</summary>
public sealed class ServerFrame
{
    /// <summary>
    /// Defaults to the current version, so every frame built here claims that version; the network
    /// probe refuses any frame whose version differs.
    /// </summary>
    public int Protocol { get; set; } = ProtocolInfo.CurrentVersion;
    public long AckSequence { get; set; }
    /// <summary>
    /// True by default, so a frame counts as accepted unless a sender sets it false, usually
    /// alongside Error.
    /// </summary>
    public bool Accepted { get; set; } = true;
    public string EventId { get; set; } = "";
    public string Error { get; set; } = "";
    public TeamView? View { get; set; }
    public List<Delivery> Deliveries { get; set; } = [];
}

public sealed class TrustSession
{
    public int Protocol { get; set; } = ProtocolInfo.CurrentVersion;
    public string MatchId { get; set; } = "";
    public string Team { get; set; } = "";
}

/// <summary>
/// One CommandBody type serves every CommandKind. Fields a sender leaves unset are still encoded
/// with their defaults, because Wire's settings keep default values.
/// </summary>
public sealed class ClientMessage
{
    public int Protocol { get; set; } = ProtocolInfo.CurrentVersion;
    public string MatchId { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string EventId { get; set; } = "";
    public long Sequence { get; set; }
    public int Round { get; set; }
    public CommandKind Kind { get; set; }
    /// <summary>
    /// Never null on a new message, so a reader can access Body fields without a null check.
    /// </summary>
    public CommandBody Body { get; set; } = new();
}

public sealed class CommandBody
{
    public List<PlayerInfo> Players { get; set; } = [];
    public ulong Demon { get; set; }
    public string Fingerprint { get; set; } = "";
    public ulong Actor { get; set; }
    public int Moon { get; set; }
    public GenerationManifest? Manifest { get; set; }
    public string Checksum { get; set; } = "";
    public string ItemId { get; set; } = "";
    public int Value { get; set; }
    public string ReferenceId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public ulong Target { get; set; }
    public string DeathId { get; set; } = "";
    public bool DirectEnemyKill { get; set; }
    public string EnemyId { get; set; } = "";
    public SpawnEvent? Spawn { get; set; }
    public double RoundTime { get; set; }
}

/// <summary>Work the coordinator hands to one team's host until that host acknowledges it.</summary>
public sealed class Delivery
{
    /// <summary>Set once at creation and kept by every copy, so it stays stable across replay and restart.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Names the single team whose host receives this delivery.
    /// </summary>
    public string Team { get; set; } = "";
    public DeliveryKind Kind { get; set; }
    public int Round { get; set; }
    public string ReferenceId { get; set; } = "";
    public GenerationManifest? Manifest { get; set; }
    public string ItemId { get; set; } = "";
    public ProductDefinition? Product { get; set; }
    public ulong Target { get; set; }
    public SpawnEvent? Spawn { get; set; }
}

public sealed class PlayerInfo
{
    public ulong Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class SpawnEvent
{
    public string Id { get; set; } = "";
    public SpawnOrigin Origin { get; set; }
    public string ResponsibleTeam { get; set; } = "";
    /// <summary>
    /// A plain string, so a type is matched by exact, case-sensitive name, as MatchProbe does with
    /// "Crawler".
    /// </summary>
    public string EnemyType { get; set; } = "";
    public bool Outside { get; set; }
    /// <summary>
    /// Defaults to a new Vec3 at the origin, never null.
    /// </summary>
    public Vec3 Position { get; set; } = new();
    public float RotationY { get; set; }
    public double RoundTime { get; set; }
}

public sealed class GenerationManifest
{
    public int Moon { get; set; }
    public int Seed { get; set; }
    public int Dungeon { get; set; }
    public string GeometryChecksum { get; set; } = "";
    public string Checksum { get; set; } = "";
    /// <summary>
    /// Lists encode in their stored order, so two manifests with the same entries in a different
    /// order produce different JSON text.
    /// </summary>
    public List<ScrapEntry> Scrap { get; set; } = [];
    public List<HazardEntry> Hazards { get; set; } = [];
    /// <summary>Diagnostics only; not part of the checksum.</summary>
    public List<string> GeometryEntries { get; set; } = [];
}

public sealed class ScrapEntry
{
    public string Id { get; set; } = "";
    public int ItemType { get; set; }
    public int Value { get; set; }
    public Vec3 Position { get; set; } = new();
    public Vec3 Rotation { get; set; } = new();
    public Rotation4? Orientation { get; set; }
}

public sealed class HazardEntry
{
    public int Prefab { get; set; }
    public string TerminalCode { get; set; } = "";
    public Vec3 Position { get; set; } = new();
    public Vec3 Rotation { get; set; } = new();
    public Rotation4? Orientation { get; set; }
}

/// <summary>
/// A class, so two entries can share one instance; Wire.Clone produces separate copies when that
/// matters.
/// </summary>
public sealed class Vec3
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}

/// <summary>A quaternion; null where it is used means "use the Euler angles".</summary>
public sealed class Rotation4
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float W { get; set; }
}
