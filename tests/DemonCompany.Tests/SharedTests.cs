/*
 * Tests the shared match rules and library pieces without a network. MatchEngineTests feeds
 * ClientMessages straight into a MatchEngine under a controlled clock and reads its state, views
 * and pending deliveries. SharedLibraryTests covers option restore and validation, the manifest
 * hash, legacy profile import, and the journal of ReliableHostClient. The engine helpers must run
 * in order. Lobby registers and readies both teams. StartRound walks selection, preparation,
 * launch and generation to Playing. Finish ends the round for both teams.
 */
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using DemonCompany.Shared.Networking;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>
/// xUnit builds a new instance per test, so each test starts with a fresh engine, sequence counters
/// and clock.
/// </summary>
public class MatchEngineTests
{
    private readonly MatchEngine _engine = new("match-1", new MatchOptions());
    /// <summary>
    /// Send pre-increments these, so each team's first message has sequence 1 and the numbers stay
    /// gapless; the engine refuses a jump of 5 below.
    /// </summary>
    private readonly Dictionary<string, long> _sequence = new() { ["A"] = 0, ["B"] = 0 };
    /// <summary>
    /// Passed to the engine as the current time, so cooldowns and upgrade expiry are stepped by
    /// moving this forward, not by waiting.
    /// </summary>
    private DateTimeOffset _now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds the message as a host would: the matching match id, instance id host-&lt;team&gt;, a
    /// fresh event id unless one is given, the next sequence and the engine's current round.
    /// </summary>
    private Receipt Send(string team, CommandKind kind, CommandBody body, string? eventId = null) =>
        _engine.Apply(team, new ClientMessage
        {
            MatchId = "match-1", InstanceId = "host-" + team, EventId = eventId ?? Guid.NewGuid().ToString("N"),
            Sequence = ++_sequence[team], Round = _engine.State.Round, Kind = kind, Body = body,
        }, _now);

    /// <summary>
    /// Fixed player ids: 1 and 2 are A's demon and crewmate, 11 and 12 are B's, so the rosters
    /// never share an id.
    /// </summary>
    private static ulong Demon(string team) => team == "A" ? 1UL : 11UL;
    private static ulong Crew(string team) => team == "A" ? 2UL : 12UL;

    private void Accept(string team, CommandKind kind, CommandBody body, string? eventId = null)
    {
        // A refusal fails the test with the engine's own error text.
        var receipt = Send(team, kind, body, eventId);
        Assert.True(receipt.Accepted, receipt.Error);
    }

    /// <summary>
    /// Both teams register a demon and one crewmate with the same fingerprint, then ready. This
    /// leaves the engine in Selection, which StartRound checks.
    /// </summary>
    private void Lobby()
    {
        foreach (var team in new[] { "A", "B" })
            Accept(team, CommandKind.RegisterRoster, new CommandBody
            {
                Players = [new() { Id = Demon(team), Name = "demon" }, new() { Id = Crew(team), Name = "crew" }],
                Demon = Demon(team), Fingerprint = "same-install",
            });
        Accept("A", CommandKind.Ready, new CommandBody { Actor = Demon("A") });
        Accept("B", CommandKind.Ready, new CommandBody { Actor = Demon("B") });
    }

    /// <summary>
    /// Picks go A, B, A over the first three available moons, and the third pick becomes the
    /// round's moon. Both hosts report prepared and A's demon launches. A then publishes a
    /// manifest, and B must accept it with the exact checksum it was delivered before the phase
    /// reaches Playing.
    /// </summary>
    private void StartRound()
    {
        Assert.Equal(MatchPhase.Selection, _engine.State.Phase);
        var moons = _engine.View("A", _now).AvailableMoons;
        Accept("A", CommandKind.SelectMoon, new CommandBody { Actor = Demon("A"), Moon = moons[0] });
        Accept("B", CommandKind.SelectMoon, new CommandBody { Actor = Demon("B"), Moon = moons[1] });
        Accept("A", CommandKind.SelectMoon, new CommandBody { Actor = Demon("A"), Moon = moons[2] });
        Assert.Equal(moons[2], _engine.View("B", _now).Moon);
        Accept("A", CommandKind.HostPrepared, new CommandBody());
        Accept("B", CommandKind.HostPrepared, new CommandBody());
        Assert.True(_engine.View("A", _now).CanLaunch);
        Accept("A", CommandKind.RequestLaunch, new CommandBody { Actor = Demon("A") });
        var round = _engine.State.Rounds.Last();
        // Moon and seed are copied from the round because the engine refuses a manifest whose
        // parameters differ.
        var manifest = new GenerationManifest { Moon = round.Moon, Seed = round.Seed, GeometryChecksum = new string('a', 64) };
        manifest.Scrap.Add(new ScrapEntry { Id = "bolt", Value = 40, Position = new Vec3 { X = 1 } });
        // The checksum is computed only after the scrap entry is added, since the hash covers the
        // scrap list.
        manifest.Checksum = ManifestHash.Compute(manifest);
        Accept("A", CommandKind.Generation, new CommandBody { Manifest = manifest });
        // Single also asserts that exactly one generation delivery is waiting for B.
        var generation = _engine.Pending("B").Single(d => d.Kind == DeliveryKind.Generation);
        Accept("B", CommandKind.GenerationAccepted, new CommandBody { Checksum = generation.Manifest!.Checksum });
        Assert.Equal(MatchPhase.Playing, _engine.State.Phase);
        Assert.True(_engine.View("A", _now).GenerationVerified);
    }

    /// <summary>
    /// The returned event id is what OfferConsumed and OfferCancelled later pass as their
    /// ReferenceId.
    /// </summary>
    private string Offer(string team, string item, int value)
    {
        var eventId = Guid.NewGuid().ToString("N");
        Accept(team, CommandKind.OfferPrepare, new CommandBody { Actor = Crew(team), ItemId = item, Value = value }, eventId);
        return eventId;
    }

    /// <summary>
    /// Confirms every pending delivery except offering consumptions. Those need an OfferConsumed
    /// receipt, and DeliveryApplied is refused for them.
    /// </summary>
    private void Acknowledge(string team)
    {
        foreach (var delivery in _engine.Pending(team).Where(d => d.Kind != DeliveryKind.ConsumeOffering))
            Accept(team, CommandKind.DeliveryApplied, new CommandBody { ReferenceId = delivery.Id });
        Assert.DoesNotContain(_engine.Pending(team), d => d.Kind != DeliveryKind.ConsumeOffering);
    }

    private void Finish()
    {
        // Round times of 500 and 480 become the teams' end times; both must finish before the
        // engine moves to the next round.
        Accept("A", CommandKind.RoundFinished, new CommandBody { RoundTime = 500 });
        Accept("B", CommandKind.RoundFinished, new CommandBody { RoundTime = 480 });
    }

    [Fact]
    public void A_whole_match_runs_three_rounds_to_its_results()
    {
        Lobby();
        StartRound();
        // The two queues together must hold 2 Launch deliveries.
        Assert.Equal(2, _engine.Pending("A").Count(d => d.Kind == DeliveryKind.Launch) + _engine.Pending("B").Count(d => d.Kind == DeliveryKind.Launch));

        var offering = Offer("A", "item-1", 500);
        Assert.Equal("item-1", _engine.Pending("A").Single(d => d.Kind == DeliveryKind.ConsumeOffering).ItemId);
        Accept("A", CommandKind.OfferConsumed, new CommandBody { ReferenceId = offering });
        // The repeated receipt for the same offering is also accepted, yet credits stay at 500, so
        // a consumption counts only once.
        Accept("A", CommandKind.OfferConsumed, new CommandBody { ReferenceId = offering });
        Assert.Equal(500, _engine.View("A", _now).Credits);

        // The purchase reaches B as a Supplies delivery carrying a Demon-origin spawn charged to
        // A.
        Accept("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "crawler" });
        var supplies = _engine.Pending("B").Single(d => d.Kind == DeliveryKind.Supplies);
        Assert.Equal(SpawnOrigin.Demon, supplies.Spawn!.Origin);
        Assert.Equal("A", supplies.Spawn.ResponsibleTeam);
        // B's crewmate dies directly from that purchased enemy, referenced by the spawn id.
        Accept("B", CommandKind.Death, new CommandBody { Target = Crew("B"), DeathId = "life-1", DirectEnemyKill = true, EnemyId = supplies.Spawn.Id });

        var spawn = new SpawnEvent { Id = "natural-1", Origin = SpawnOrigin.Natural, EnemyType = "Crawler", RoundTime = 120 };
        // A publishes a natural spawn, and B receives it unchanged, round time 120 included.
        Accept("A", CommandKind.NaturalSpawn, new CommandBody { Spawn = spawn });
        Assert.Equal(120, _engine.Pending("B").Single(d => d.Kind == DeliveryKind.NaturalSpawn).Spawn!.RoundTime);
        Acknowledge("A");
        Acknowledge("B");
        Finish();
        Assert.Equal(2, _engine.State.Round);

        // Rounds 2 and 3 only select, generate and finish, with no purchases or offerings.
        for (var round = 2; round <= 3; round++) { StartRound(); Finish(); }

        var results = _engine.View("A", _now).Results!;
        Assert.Equal(MatchPhase.Finished, _engine.State.Phase);
        // Results list A first with an expected score written as 500 plus 100, then B at -50. A's
        // credits end at 380.
        Assert.Equal(("A", 500 + 100L), (results[0].Team, results[0].Score));
        Assert.Equal(("B", -50L), (results[1].Team, results[1].Score));
        Assert.Equal(380, _engine.View("A", _now).Credits);

        // An engine rebuilt from the encoded and decoded state must give B a byte-identical view,
        // so the state alone carries everything a view depends on.
        var restored = new MatchEngine(Wire.Decode<MatchState>(Wire.Encode(_engine.State)));
        Assert.Equal(Wire.Encode(_engine.View("B", _now)), Wire.Encode(restored.View("B", _now)));
    }

    [Fact]
    public void Receipts_are_idempotent_and_refusals_keep_their_sequence()
    {
        Lobby();
        var refused = Send("A", CommandKind.SelectMoon, new CommandBody { Actor = Demon("A"), Moon = 99 }, "bad-moon");
        Assert.False(refused.Accepted);
        Assert.Equal("Moon is banned, played or unavailable.", refused.Error);
        // A refused command still uses up its sequence number: LastSequence moves to it.
        Assert.Equal(refused.Sequence, _engine.State.Teams["A"].LastSequence);

        var message = new ClientMessage { MatchId = "match-1", InstanceId = "host-A", EventId = "bad-moon", Sequence = refused.Sequence, Kind = CommandKind.SelectMoon, Round = 1, Body = new CommandBody { Actor = Demon("A"), Moon = 99 } };
        // Replaying the same event id with the same payload returns the very same receipt object.
        Assert.Same(refused, _engine.Apply("A", message, _now));
        message.Body.Moon = 0;
        // The same event id with a changed body throws RuleViolation instead of returning a
        // refused receipt.
        Assert.Equal("Event ID reused with a different payload.", Assert.Throws<RuleViolation>(() => _engine.Apply("A", message, _now)).Message);

        // A sequence gap, a different instance id and a different match id each throw. Each change
        // is reverted before the next, so only one fault is in play at a time.
        message.EventId = "gap"; message.Sequence = refused.Sequence + 5;
        Assert.Throws<RuleViolation>(() => _engine.Apply("A", message, _now));
        message.Sequence = refused.Sequence + 1; message.InstanceId = "other-host";
        Assert.Throws<RuleViolation>(() => _engine.Apply("A", message, _now));
        message.InstanceId = "host-A"; message.MatchId = "other";
        Assert.Throws<RuleViolation>(() => _engine.Apply("A", message, _now));
    }

    [Fact]
    public void Lobby_rules_refuse_wrong_rosters_and_readiness()
    {
        // Ready before any roster is refused, and so is a roster whose demon id 1 is not among its
        // players.
        Assert.False(Send("A", CommandKind.Ready, new CommandBody { Actor = Demon("A") }).Accepted);
        Assert.False(Send("A", CommandKind.RegisterRoster, new CommandBody { Players = [new() { Id = 5 }], Demon = 1, Fingerprint = "x" }).Accepted);
        // A one-player roster is accepted when registered, but the team size is then enforced at
        // Ready.
        Accept("A", CommandKind.RegisterRoster, new CommandBody { Players = [new() { Id = 1 }], Demon = 1, Fingerprint = "x" });
        Assert.Equal("Exactly 2 players per team are required (one demon, the others crewmates).",
            Send("A", CommandKind.Ready, new CommandBody { Actor = 1 }).Error);
        // Registering again is accepted, and the two-player roster then passes Ready.
        Accept("A", CommandKind.RegisterRoster, new CommandBody { Players = [new() { Id = 1 }, new() { Id = 2 }], Demon = 1, Fingerprint = "x" });
        Accept("A", CommandKind.Ready, new CommandBody { Actor = 1 });
        Accept("B", CommandKind.RegisterRoster, new CommandBody { Players = [new() { Id = 11 }, new() { Id = 12 }], Demon = 11, Fingerprint = "y" });
        // B's fingerprint "y" differs from A's "x", so B can't ready and the phase stays Lobby.
        Assert.Equal("The two game/mod installations differ.", Send("B", CommandKind.Ready, new CommandBody { Actor = 11 }).Error);
        Assert.Equal(MatchPhase.Lobby, _engine.State.Phase);
    }

    [Fact]
    public void Purchases_respect_credits_targets_limits_and_cooldown()
    {
        Lobby();
        StartRound();
        // Credits start at 0, so the first purchase fails. The 1000 offering consumed next funds
        // the rest.
        Assert.Equal("Insufficient credits.", Send("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "stamina", Target = Crew("A") }).Error);
        Accept("A", CommandKind.OfferConsumed, new CommandBody { ReferenceId = Offer("A", "gold", 1000) });
        Assert.Equal("Only the demon can buy.", Send("A", CommandKind.Purchase, new CommandBody { Actor = Crew("A"), ProductId = "stamina", Target = Crew("A") }).Error);
        Assert.Equal("Choose an allied crewmate.", Send("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "stamina", Target = Demon("A") }).Error);
        // The crewmate is alive, so revive is refused for its life state.
        Assert.Equal("Target is not in the required life state.", Send("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "revive", Target = Crew("A") }).Error);
        Accept("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "stamina", Target = Crew("A") });
        Assert.Equal("Product cooldown active.", Send("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "stamina", Target = Crew("A") }).Error);
        // After ten seconds the cooldown has passed. Ten more seconds later, the third stamina
        // purchase hits the round limit instead.
        _now = _now.AddSeconds(10);
        Accept("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "stamina", Target = Crew("A") });
        _now = _now.AddSeconds(10);
        Assert.Equal("Product round limit reached.", Send("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "stamina", Target = Crew("A") }).Error);
        Accept("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "teleporter" });
        Assert.Equal("Teleporter upgrade already owned.", Send("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "teleporter" }).Error);
        Assert.True(_engine.View("A", _now).TeleporterRetention);
        // The remaining credit is 1000 minus two stamina purchases at 80 and the 300 teleporter,
        // which is 540.
        Assert.Equal(1000 - 80 - 80 - 300, _engine.View("A", _now).Credits);

        Accept("A", CommandKind.Purchase, new CommandBody { Actor = Demon("A"), ProductId = "boost", Target = Crew("A") });
        Assert.Equal(3, _engine.View("A", _now).Upgrades.Count);
        // Three upgrades are active right after the boost; 61 seconds later the view shows 2, so
        // one has lapsed by then.
        Assert.Equal(2, _engine.View("A", _now.AddSeconds(61)).Upgrades.Count);
    }

    [Fact]
    public void A_round_waits_for_offering_receipts_and_cancelled_offerings_credit_nothing()
    {
        Lobby();
        StartRound();
        Assert.Equal("Only a crewmate can offer scrap.", Send("A", CommandKind.OfferPrepare, new CommandBody { Actor = Demon("A"), ItemId = "x", Value = 5 }).Error);
        Assert.Equal("Invalid offering.", Send("A", CommandKind.OfferPrepare, new CommandBody { Actor = Crew("A"), ItemId = "", Value = 5 }).Error);
        var offering = Offer("A", "item", 70);
        // The same item id can't be offered twice while its first reservation stands.
        Assert.Equal("This item is already reserved or consumed.", Send("A", CommandKind.OfferPrepare, new CommandBody { Actor = Crew("A"), ItemId = "item", Value = 70 }).Error);
        Assert.Equal("Offering requires a consumption receipt.", Send("A", CommandKind.DeliveryApplied, new CommandBody { ReferenceId = _engine.Pending("A").Single(d => d.Kind == DeliveryKind.ConsumeOffering).Id }).Error);
        // The round can't end while the offering is still reserved.
        Assert.Equal("Wait for pending offering receipts before ending the round.", Send("A", CommandKind.RoundFinished, new CommandBody()).Error);
        // Cancelling releases the reservation. The round then ends with 0 credits, after a NaN
        // round time is refused on the way.
        Accept("A", CommandKind.OfferCancelled, new CommandBody { ReferenceId = offering });
        Assert.Equal("Unknown or cancelled offering reservation.", Send("A", CommandKind.OfferConsumed, new CommandBody { ReferenceId = offering }).Error);
        Assert.Equal("Invalid round end time.", Send("A", CommandKind.RoundFinished, new CommandBody { RoundTime = double.NaN }).Error);
        Accept("A", CommandKind.RoundFinished, new CommandBody());
        Assert.Equal(0, _engine.View("A", _now).Credits);
    }

    [Fact]
    public void Generation_and_spawn_checks_block_wrong_input()
    {
        Lobby();
        StartRound();
        // B is not the reference and can't publish natural spawns. A's natural spawn may not name
        // a responsible team and needs an enemy type.
        Assert.Equal("Only the reference can publish natural spawns.", Send("B", CommandKind.NaturalSpawn, new CommandBody { Spawn = new SpawnEvent { Id = "s", EnemyType = "Crawler" } }).Error);
        Assert.Equal("Invalid natural origin.", Send("A", CommandKind.NaturalSpawn, new CommandBody { Spawn = new SpawnEvent { Id = "s", EnemyType = "Crawler", ResponsibleTeam = "B" } }).Error);
        Assert.Equal("Invalid spawn parameters.", Send("A", CommandKind.NaturalSpawn, new CommandBody { Spawn = new SpawnEvent { Id = "s", EnemyType = "" } }).Error);
        // StartRound already published this round's generation, so another is refused.
        Assert.Equal("Only the reference can publish generation once.", Send("A", CommandKind.Generation, new CommandBody { Manifest = new GenerationManifest() }).Error);
        // One team's Fault command moves the whole match to Faulted, as B's view shows.
        Accept("A", CommandKind.Fault, new CommandBody());
        Assert.Equal(MatchPhase.Faulted, _engine.View("B", _now).Phase);
    }

    [Fact]
    public void Generation_is_refused_when_the_manifest_does_not_match_the_round()
    {
        Lobby();
        var moons = _engine.View("A", _now).AvailableMoons;
        Accept("A", CommandKind.SelectMoon, new CommandBody { Actor = Demon("A"), Moon = moons[0] });
        // Turns alternate, so A may not pick twice in a row.
        Assert.Equal("It is not your selection turn.", Send("A", CommandKind.SelectMoon, new CommandBody { Actor = Demon("A"), Moon = moons[1] }).Error);
        Accept("B", CommandKind.SelectMoon, new CommandBody { Actor = Demon("B"), Moon = moons[1] });
        Accept("A", CommandKind.SelectMoon, new CommandBody { Actor = Demon("A"), Moon = moons[2] });
        // Launch waits until both hosts have prepared.
        Assert.Equal("Both hosts must finish preparing.", Send("A", CommandKind.RequestLaunch, new CommandBody { Actor = Demon("A") }).Error);
        Accept("A", CommandKind.HostPrepared, new CommandBody());
        Accept("B", CommandKind.HostPrepared, new CommandBody());
        Accept("A", CommandKind.RequestLaunch, new CommandBody { Actor = Demon("A") });
        var round = _engine.State.Rounds.Last();
        var manifest = new GenerationManifest { Moon = round.Moon, Seed = round.Seed + 1, GeometryChecksum = new string('a', 64) };
        manifest.Checksum = ManifestHash.Compute(manifest);
        // With the seed off by one, the manifest is refused for its parameters even though its
        // checksum matches its content.
        Assert.Equal("Manifest generation parameters differ.", Send("A", CommandKind.Generation, new CommandBody { Manifest = manifest }).Error);
        manifest.Seed = round.Seed;
        // With the seed restored but the checksum not recomputed, the manifest is refused for its
        // checksum.
        Assert.Equal("Manifest checksum is invalid.", Send("A", CommandKind.Generation, new CommandBody { Manifest = manifest }).Error);
        manifest.Checksum = ManifestHash.Compute(manifest);
        Accept("A", CommandKind.Generation, new CommandBody { Manifest = manifest });
        // B's wrong checksum is refused, and the phase stays at Loading.
        Assert.Equal("Generation checksum mismatch; round remains blocked.", Send("B", CommandKind.GenerationAccepted, new CommandBody { Checksum = "x" }).Error);
        Assert.Equal(MatchPhase.Loading, _engine.State.Phase);
    }
}

public class SharedLibraryTests
{
    [Fact]
    public void Options_restored_from_json_get_the_teleporter_back_and_validate_their_limits()
    {
        // Options are encoded without the teleporter product; decoding must add exactly one
        // TeleporterRetention product back and keep the six default moons.
        var json = Wire.Encode(new MatchOptions { Products = new MatchOptions().Products.Where(p => p.Id != MatchOptions.TeleporterUpgradeId).ToList() });
        var options = Wire.Decode<MatchOptions>(json);
        Assert.Single(options.Products, p => p.Kind == ProductKind.TeleporterRetention);
        Assert.Equal(6, options.Moons.Count);
        options.Validate();

        // Validate throws for 5 players per team, for only 4 moons, and for a product list holding
        // just one supplies product. The engine refuses a blank match id and a default state.
        Assert.Throws<ArgumentException>(() => new MatchOptions { PlayersPerTeam = 5 }.Validate());
        Assert.Throws<ArgumentException>(() => new MatchOptions { Moons = [0, 1, 2, 3] }.Validate());
        Assert.Throws<ArgumentException>(() => new MatchOptions { Products = [new() { Id = "m", Kind = ProductKind.Supplies }] }.Validate());
        Assert.Throws<ArgumentException>(() => new MatchEngine(" ", new MatchOptions()));
        Assert.Throws<ArgumentException>(() => new MatchEngine(new MatchState()));
    }

    [Fact]
    public void Manifest_hash_ignores_scrap_order_and_quaternion_sign()
    {
        // Builds the same two scrap entries in either order. With sign -1, entry a's quaternion is
        // negated, and since q and -q give the same rotation, the hashes must match.
        static GenerationManifest Manifest(bool reversed, float sign)
        {
            var scrap = new List<ScrapEntry>
            {
                new() { Id = "a", Value = 10, Position = new Vec3 { X = 1.0004f }, Orientation = new Rotation4 { Y = 0.7071f * sign, W = -0.7071f * sign } },
                new() { Id = "b", Value = 20, Rotation = new Vec3 { Y = 370 } },
            };
            if (reversed) scrap.Reverse();
            return new GenerationManifest { Moon = 1, Seed = 2, GeometryChecksum = "g", Scrap = scrap };
        }
        Assert.Equal(ManifestHash.Compute(Manifest(false, 1)), ManifestHash.Compute(Manifest(true, -1)));
        var moved = Manifest(false, 1);
        // Changing entry b's rotation Y from 370 to 11 must change the hash.
        moved.Scrap[1].Rotation.Y = 11;
        Assert.NotEqual(ManifestHash.Compute(Manifest(false, 1)), ManifestHash.Compute(moved));
    }

    [Fact]
    public void Legacy_installation_is_imported_without_overwriting_newer_files()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // An old config and an old folder sit beside a new folder that already holds
            // kept.json.
            File.WriteAllText(Path.Combine(folder, "DemonVsDemon.Mod.cfg"), "legacy");
            Directory.CreateDirectory(Path.Combine(folder, "DemonVsDemon"));
            Directory.CreateDirectory(Path.Combine(folder, "DemonCompany"));
            File.WriteAllText(Path.Combine(folder, "DemonVsDemon", "old.json"), "old");
            File.WriteAllText(Path.Combine(folder, "DemonVsDemon", "kept.json"), "old");
            File.WriteAllText(Path.Combine(folder, "DemonCompany", "kept.json"), "new");

            // The import returns true and leaves the new-named config with the legacy text.
            // old.json comes across, but the newer kept.json keeps "new". A second call finds
            // nothing to do and returns false.
            Assert.True(InstallationMigration.ImportLegacyProfile(folder));
            Assert.Equal("legacy", File.ReadAllText(Path.Combine(folder, "DemonCompany.Mod.cfg")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "DemonCompany", "old.json")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "DemonCompany", "kept.json")));
            Assert.False(InstallationMigration.ImportLegacyProfile(folder));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Host_journal_keeps_commands_across_clients_and_refuses_another_match()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "journal.json");
        var address = new Uri("ws://127.0.0.1:9/");
        var token = new string('t', 32);
        using (var first = new ReliableHostClient(address, token, "match", path, _ => { }))
        {
            // Enqueue returns the event id. Reusing "event-1" with another body still leaves one
            // pending command, the first one, as actor 7 read from the journal shows below.
            Assert.Equal("event-1", first.Enqueue(1, CommandKind.Ready, new CommandBody { Actor = 7 }, "event-1"));
            first.Enqueue(1, CommandKind.Ready, new CommandBody(), "event-1");
            Assert.Equal(1, first.PendingCount);
        }
        // A second client on the same journal path reloads that pending command, and its new
        // command gets sequence 2 after it.
        using (var second = new ReliableHostClient(address, token, "match", path, _ => { }))
        {
            Assert.Equal(1, second.PendingCount);
            second.Enqueue(1, CommandKind.HostPrepared, new CommandBody());
        }
        var journal = Wire.Decode<HostJournal>(File.ReadAllText(path));
        Assert.Equal([1L, 2L], journal.Outbox.Select(m => m.Sequence));
        Assert.Equal(7UL, journal.Outbox[0].Body.Actor);

        // A different match id on the existing journal throws InvalidDataException. A short token,
        // an http address, or an empty token with the extra "not-a-room" argument throw
        // ArgumentException.
        Assert.Throws<InvalidDataException>(() => new ReliableHostClient(address, token, "other", path, _ => { }));
        Assert.Throws<ArgumentException>(() => new ReliableHostClient(address, "short", "match", path + "2", _ => { }));
        Assert.Throws<ArgumentException>(() => new ReliableHostClient(new Uri("http://127.0.0.1/"), token, "match", path + "2", _ => { }));
        Assert.Throws<ArgumentException>(() => new ReliableHostClient(address, "", "match", path + "2", _ => { }, "not-a-room"));
    }
}
