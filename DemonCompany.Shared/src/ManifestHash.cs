/*
 * Turns a generation manifest into one canonical text and hashes that text with SHA-256 into
 * lowercase hex, so two machines with the same manifest get the same string. Compute writes a
 * header line, then one line per scrap item sorted by id, then one line per hazard in list order.
 * Quantize sets the format of each coordinate, and AppendRotation sets the format of each
 * rotation. The rest of the file declares the mutable records for match, team, round, score,
 * purchase and ledger state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DemonCompany.Shared.Contracts;

namespace DemonCompany.Shared;

/// <summary>Canonical hash used by both Unity and the coordinator.</summary>
public static class ManifestHash
{
    /// <summary>
    /// Encodes as UTF-8, hashes, and writes each byte as two lowercase hex digits, giving 64
    /// characters; the invariant culture keeps the digits the same on every machine.
    /// </summary>
    public static string Of(string value)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        return string.Concat(bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }

    public static string Compute(GenerationManifest manifest)
    {
        var text = new StringBuilder()
            .Append(manifest.Moon).Append('|').Append(manifest.Seed).Append('|')
            .Append(manifest.Dungeon).Append('|').Append(manifest.GeometryChecksum);
        // Scrap is sorted by Id with ordinal comparison, so the order of the input list and the
        // current culture cannot change the hash.
        foreach (var item in manifest.Scrap.OrderBy(s => s.Id, StringComparer.Ordinal))
        {
            text.Append('\n').Append(item.Id).Append('|').Append(item.ItemType).Append('|').Append(item.Value);
            foreach (var value in new[] { item.Position.X, item.Position.Y, item.Position.Z })
                text.Append('|').Append(Quantize(value));
            AppendRotation(text, item.Rotation, item.Orientation);
        }
        // Hazards are not sorted, so reordering the same hazards changes the hash; the "hazard"
        // tag keeps their lines distinct from scrap lines.
        foreach (var hazard in manifest.Hazards)
        {
            text.Append("\nhazard|").Append(hazard.Prefab).Append('|').Append(hazard.TerminalCode);
            foreach (var value in new[] { hazard.Position.X, hazard.Position.Y, hazard.Position.Z })
                text.Append('|').Append(Quantize(value));
            AppendRotation(text, hazard.Rotation, hazard.Orientation);
        }
        return Of(text.ToString());
    }

    /// <summary>Normalizes the sign of quaternions representing the same rotation before hashing.</summary>
    private static void AppendRotation(StringBuilder text, Vec3 euler, Rotation4? orientation)
    {
        // With no quaternion, the Euler angles are hashed instead, each wrapped into the range
        // from 0 up to 360.
        if (orientation is null)
        {
            foreach (var value in new[] { euler.X, euler.Y, euler.Z })
                text.Append('|').Append(Quantize(Math.Round((value % 360.0 + 360.0) % 360.0, 3) % 360.0));
            return;
        }
        // Components are taken in W, Z, Y, X order, and both the sign choice and the output use
        // this order.
        var projected = new[] { orientation.W, orientation.Z, orientation.Y, orientation.X };
        var length = Math.Sqrt(projected.Sum(value => value * value));
        // The first component with magnitude above 1e-6 sets the sign: for (W=-0.5, Z=0.5, …) it
        // is W, so every component is negated, and q and -q produce the same text; if all are near
        // zero, FirstOrDefault yields 0 and the sign stays positive.
        var sign = projected.FirstOrDefault(value => Math.Abs(value) > 1e-6) < 0 ? -1 : 1;
        text.Append("|q");
        foreach (var value in projected)
        {
            // Dividing by the length makes a scaled copy of the same quaternion render
            // identically; values are then rounded to four decimals.
            var normalized = Math.Round(value / length * sign, 4);
            // A value that rounds to negative zero is written as 0.0000, not -0.0000.
            text.Append('|').Append((normalized == 0 ? 0 : normalized).ToString("F4", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Rounds to three decimals, with exact ties going to the even digit, then maps negative zero
    /// to positive zero, so -0.0004 hashes as 0.000.
    /// </summary>
    private static string Quantize(double value)
    {
        var quantized = Math.Round(value, 3, MidpointRounding.ToEven);
        return (quantized == 0 ? 0 : quantized).ToString("F3", CultureInfo.InvariantCulture);
    }
}
/// <summary>Authoritative state produced only by deterministic coordinator command replay.</summary>
public sealed class MatchState
{
    public int SchemaVersion { get; set; } = 1;
    public string MatchId { get; set; } = "";
    public MatchOptions Options { get; set; } = new();
    public MatchPhase Phase { get; set; }
    public int Round { get; set; } = 1;
    public List<int> BannedMoons { get; set; } = [];
    public List<int> PlayedMoons { get; set; } = [];
    public List<RoundState> Rounds { get; set; } = [];
    public Dictionary<string, TeamState> Teams { get; set; } = [];
    public List<Delivery> Deliveries { get; set; } = [];
    public Dictionary<string, Receipt> Receipts { get; set; } = [];
    public Dictionary<string, OfferingState> Offerings { get; set; } = [];
    public List<LedgerEvent> History { get; set; } = [];
    public int SelectionIndex { get; set; }
}

/// <summary>Mutable per-team match state.</summary>
public sealed class TeamState
{
    public string Id { get; set; } = "";
    public string RoomId { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public List<PlayerInfo> Players { get; set; } = [];
    public ulong Demon { get; set; }
    public HashSet<ulong> DeadPlayers { get; set; } = [];
    public HashSet<string> Deaths { get; set; } = [];
    public bool Ready { get; set; }
    public bool Prepared { get; set; }
    public bool FinishedRound { get; set; }
    public bool VerifiedGeneration { get; set; }
    public long Credits { get; set; }
    public bool TeleporterRetention { get; set; }
    public List<PurchaseRecord> Purchases { get; set; } = [];
    public List<UpgradeState> Upgrades { get; set; } = [];
    public long LastSequence { get; set; }
}

/// <summary>Per-round deterministic fixture, final cumulative score, and applied spawns.</summary>
public sealed class RoundState
{
    public int Number { get; set; }
    public int Moon { get; set; }
    public int Seed { get; set; }
    public GenerationManifest? Manifest { get; set; }
    public bool Launched { get; set; }
    /// <summary>
    /// Every new round starts with score entries for teams "A" and "B", so lookups by either key
    /// succeed before any points are recorded.
    /// </summary>
    public Dictionary<string, RoundScore> Scores { get; set; } = new()
    {
        ["A"] = new(),
        ["B"] = new()
    };
    public Dictionary<string, SpawnEvent> Enemies { get; set; } = [];
    public Dictionary<string, double> EndTimes { get; set; } = [];
}

public sealed class RoundScore
{
    public long Offerings { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }
    /// <summary>
    /// The casts widen each product to 64 bits before multiplying, and checked throws
    /// OverflowException instead of wrapping; e.g. 100 offerings + 50 per kill × 2 kills − 30
    /// penalty × 1 death = 170.
    /// </summary>
    public long Total(MatchOptions options) =>
        checked(Offerings + (long)options.PointsPerKill * Kills - (long)options.DeathPenalty * Deaths);
}

public sealed class OfferingState
{
    public string Id { get; set; } = "";
    public string Team { get; set; } = "";
    public string ItemId { get; set; } = "";
    public int Round { get; set; }
    public int Value { get; set; }
    public bool Consumed { get; set; }
    public bool Cancelled { get; set; }
}

public sealed class PurchaseRecord
{
    public string Id { get; set; } = "";
    public string ProductId { get; set; } = "";
    public int Price { get; set; }
    public int Round { get; set; }
    public ulong Target { get; set; }
    public DateTimeOffset At { get; set; }
}

public sealed class UpgradeState
{
    public ProductKind Kind { get; set; }
    public string PurchaseId { get; set; } = "";
    public ulong Target { get; set; }
    public float Magnitude { get; set; }
    public int Round { get; set; }
    public DateTimeOffset? Expires { get; set; }
}

public sealed class Receipt
{
    public long Sequence { get; set; }
    public bool Accepted { get; set; }
    public string Error { get; set; } = "";
    public string Fingerprint { get; set; } = "";
}

public sealed class LedgerEvent
{
    public string Id { get; set; } = "";
    public CommandKind Kind { get; set; }
    public string Team { get; set; } = "";
    public int Round { get; set; }
    public DateTimeOffset At { get; set; }
    public string Detail { get; set; } = "";
}

public sealed class TeamResult
{
    public string Team { get; set; } = "";
    public long Score { get; set; }
    public List<RoundScore> Rounds { get; set; } = [];
}
