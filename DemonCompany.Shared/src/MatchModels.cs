/*
 * Defines the match configuration: ban/pick steps for choosing moons, shop products, and scoring
 * and per-round limits, each with defaults. When a serializer that honours the OnDeserialized
 * attribute loads it, a teleporter upgrade is appended if the loaded products lack one. Validate
 * then throws an ArgumentException at the first group of checks that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DemonCompany.Shared.Contracts;

namespace DemonCompany.Shared;

/// <summary>
/// Validate accepts only "A" or "B" for Team and only "ban" or "pick" for Action.
/// </summary>
public sealed class SelectionStep
{
    public string Team   { get; set; } = "A";
    public string Action { get; set; } = "ban";
}

/// <summary>
/// Validate requires Magnitude to be finite and at least 1, LimitPerRound to be above zero,
/// EnemyType for Supplies, and a nonzero duration for TemporaryStamina.
/// </summary>
public sealed class ProductDefinition
{
    public ProductKind Kind        { get; set; }
    public int    Price            { get; set; }
    public int    CooldownSeconds  { get; set; }
    public int    DurationSeconds  { get; set; }
    public bool   Outside          { get; set; }
    public string Id       { get; set; } = "";
    public string Name     { get; set; } = "";
    public int    LimitPerRound { get; set; } = 3;
    public float  Magnitude { get; set; } = 1f;
    public string EnemyType { get; set; } = "";
}

public sealed class MatchOptions
{
    public int PointsPerKill { get; set; } = 100;
    public int DeathPenalty  { get; set; } = 50;
    public int PlayersPerTeam { get; set; } = 2;
    public int MaximumOfferingValue             { get; set; } = 10000;
    public int MaximumNaturalSpawnsPerRound     { get; set; } = 2000;
    public int MaximumPurchasesPerRound         { get; set; } = 30;
    public bool AllowSoloDevelopment            { get; set; }
    /// <summary>
    /// Used both by the default upgrade and by the presence check after deserialization, so any
    /// entry with this id counts as present whatever its Kind.
    /// </summary>
    public const string TeleporterUpgradeId = "teleporter";

    /// <summary>
    /// Six ids with the three default steps passes Validate's bound of Selection.Count + 2, because
    /// 6 &gt;= 5.
    /// </summary>
    public List<int> Moons { get; set; } = new() { 0, 1, 2, 4, 7, 9 };
    /// <summary>
    /// The order matters, because Validate requires the last step to be the only pick.
    /// </summary>
    public List<SelectionStep> Selection { get; set; } = new()
    {
        new() { Team = "A", Action = "ban" },
        new() { Team = "B", Action = "ban" },
        new() { Team = "A", Action = "pick" }
    };

    public List<ProductDefinition> Products { get; set; } = new()
    {
        new() { Id = "crawler",  Name = "Thumper (interieur)",  Kind = ProductKind.Supplies, Price = 120, CooldownSeconds = 30, EnemyType = "Crawler" },
        new() { Id = "dog",      Name = "Eyeless dog (exterieur)", Kind = ProductKind.Supplies, Price = 180, CooldownSeconds = 45, EnemyType = "MouthDog", Outside = true },
        new() { Id = "stamina",  Name = "Stamina permanente",    Kind = ProductKind.PermanentStamina, Price = 80, CooldownSeconds = 10, Magnitude = 1.2f, LimitPerRound = 2 },
        new() { Id = "boost",    Name = "Stamina temporaire",    Kind = ProductKind.TemporaryStamina, Price = 40, DurationSeconds = 60, CooldownSeconds = 60, Magnitude = 1.5f },
        new() { Id = "revive",   Name = "Reanimation",           Kind = ProductKind.Revive, Price = 200, CooldownSeconds = 60, LimitPerRound = 2 },
        DefaultTeleporterUpgrade()
    };

    /// <summary>
    /// An entry matching either the teleporter Kind or the fixed id blocks the addition, so a
    /// customised entry is kept and no duplicate id is created that Validate would reject.
    /// </summary>
    [OnDeserialized]
    private void RestoreDefaultTeleporterUpgrade(StreamingContext context)
    {
        // Configuration files without the teleporter upgrade get the default one added back.
        if (!Products.Any(p => p.Kind == ProductKind.TeleporterRetention || p.Id == TeleporterUpgradeId))
            Products.Add(DefaultTeleporterUpgrade());
    }

    private static ProductDefinition DefaultTeleporterUpgrade() => new()
    {
        Id = TeleporterUpgradeId,
        Name = "Teleporter avec inventaire",
        Kind = ProductKind.TeleporterRetention,
        Price = 300,
        LimitPerRound = 1
    };

    public void Validate()
    {
        // The range is inclusive: 2, 3 and 4 pass, while 1 or 5 throws.
        if (PlayersPerTeam is < 2 or > 4)
            throw new ArgumentException("PlayersPerTeam must be between two and four (one demon and the remaining crewmates).");
        if (PointsPerKill < 0 || DeathPenalty < 0 || MaximumOfferingValue <= 0 ||
            MaximumNaturalSpawnsPerRound <= 0 || MaximumPurchasesPerRound <= 0)
            throw new ArgumentException("Score coefficients and limits must be valid nonnegative values.");

        // With three steps at least five moons are needed, and they must be unique: {0,0,1,2,4}
        // fails even though it has five entries.
        if (Moons.Any(id => id < 0) || Moons.Distinct().Count() != Moons.Count ||
            Selection.Count == 0 || Selection.Last().Action != "pick" ||
            Selection.Count(step => step.Action == "pick") != 1 ||
            Selection.Any(step => step.Team is not ("A" or "B") || step.Action is not ("ban" or "pick")) ||
            Moons.Count < Selection.Count + 2)
            throw new ArgumentException("Selection requires enough unique moons for three rounds and a final single pick.");

        // Ids are compared with the default case-sensitive string equality, so "Dog" and "dog"
        // count as distinct.
        if (Products.Select(product => product.Id).Distinct().Count() != Products.Count ||
            Products.Any(p => string.IsNullOrWhiteSpace(p.Id) || p.Price < 0 || p.CooldownSeconds < 0 ||
                              p.DurationSeconds < 0 || p.LimitPerRound <= 0 ||
                              float.IsNaN(p.Magnitude) || float.IsInfinity(p.Magnitude) || p.Magnitude < 1f ||
                              (p.Kind == ProductKind.Supplies && string.IsNullOrWhiteSpace(p.EnemyType)) ||
                              (p.Kind == ProductKind.TemporaryStamina && p.DurationSeconds == 0)))
            throw new ArgumentException("Invalid shop configuration.");
    }
}

/// <summary>
/// An exception that carries only a message.
/// </summary>
public sealed class RuleViolation : Exception
{
    public RuleViolation(string message) : base(message) { }
}
