/*
 * Runs a two-team match as a state machine driven by client messages. Apply checks each message's
 * envelope, returns the stored receipt for a repeated team and event pair, and requires strictly
 * consecutive sequence numbers. It snapshots State before Execute and restores it if a command
 * fails. Execute moves the match through lobby, moon selection, loading, playing and round end,
 * and sets the Faulted phase on a fault command. Team A publishes generation and natural spawns,
 * and team B confirms them. Work for each host is queued as deliveries, which Pending returns,
 * while View builds one team's read-only projection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DemonCompany.Shared.Contracts;

namespace DemonCompany.Shared;

public sealed class MatchEngine
{
    /// <summary>
    /// Apply replaces this object when it rolls back, so callers must re-read State after each
    /// Apply rather than keep an older reference.
    /// </summary>
    public MatchState State { get; private set; }

    /// <summary>
    /// Options are validated before the match ID. The team map is always exactly "A" and "B", which
    /// Other, Apply and Execute depend on.
    /// </summary>
    public MatchEngine(string matchId, MatchOptions options)
    {
        options.Validate();
        if (string.IsNullOrWhiteSpace(matchId)) throw new ArgumentException("Match ID is required.");
        State = new MatchState
        {
            MatchId = matchId,
            Options = Wire.Clone(options),
            Teams = new Dictionary<string, TeamState> { ["A"] = new() { Id = "A" }, ["B"] = new() { Id = "B" } },
        };
    }

    /// <summary>
    /// Rejects schema versions other than 1 and any team map that is not exactly A and B, then
    /// revalidates the stored options.
    /// </summary>
    public MatchEngine(MatchState state)
    {
        if (state.SchemaVersion != 1 || state.Teams.Count != 2 || !state.Teams.ContainsKey("A") || !state.Teams.ContainsKey("B"))
            throw new ArgumentException("Unsupported or invalid persisted match.");
        state.Options.Validate();
        State = Wire.Clone(state);
    }

    /// <summary>
    /// Returns the receipt for the event, either newly produced or the one stored earlier. A rule
    /// violation gives Accepted false with an Error and still consumes the sequence number.
    /// </summary>
    public Receipt Apply(string teamId, ClientMessage message, DateTimeOffset now)
    {
        Require(State.Teams.ContainsKey(teamId), "Unknown team.");
        Require(ProtocolInfo.IsSupported(message.Protocol), "Protocol mismatch.");
        Require(message.MatchId == State.MatchId, "Match mismatch.");
        // Event and instance IDs must each be 1 to 128 characters long.
        Require(message.EventId.Length is > 0 and <= 128 && message.InstanceId.Length is > 0 and <= 128, "Invalid event or instance identifier.");
        var team = State.Teams[teamId];
        Require(team.InstanceId.Length == 0 || team.InstanceId == message.InstanceId, "Instance identity changed; restore the original host journal.");
        // The key includes the team, so both teams can use the same event IDs without colliding.
        var fingerprint = ManifestHash.Of(Wire.Encode(message));
        var key = teamId + ":" + message.EventId;
        // This lookup comes before the sequence check, so an exact retry of an old event still
        // gets its original receipt after later events have moved the sequence on.
        if (State.Receipts.TryGetValue(key, out var existing))
        {
            Require(existing.Fingerprint == fingerprint, "Event ID reused with a different payload.");
            return existing;
        }
        // For example, with LastSequence 4 only sequence 5 is accepted. Resending sequence 4 under
        // a new event ID fails here.
        Require(message.Sequence == team.LastSequence + 1, "Sequence gap or replay with a different event ID.");
        // The limit counts the receipts of both teams together.
        Require(State.Receipts.Count < 100_000, "Event journal limit reached.");
        var snapshot = Wire.Clone(State);
        var receipt = new Receipt { Fingerprint = fingerprint, Sequence = message.Sequence, Accepted = true };
        try
        {
            Execute(teamId, message, now);
            // History records accepted commands only. Detail holds the product ID for purchases
            // and the reference ID for every other kind.
            State.History.Add(new LedgerEvent { Id = message.EventId, Team = teamId, Round = message.Round, Kind = message.Kind, At = now, Detail = message.Kind == CommandKind.Purchase ? message.Body.ProductId : message.Body.ReferenceId });
        }
        catch (RuleViolation error)
        {
            State = snapshot;
            receipt.Accepted = false;
            receipt.Error = error.Message;
        }
        catch
        {
            // Other exceptions, such as checked-arithmetic overflow, leave no receipt and no
            // sequence advance, so the same message can be sent again.
            State = snapshot;
            throw;
        }
        State.Teams[teamId].InstanceId = message.InstanceId;
        State.Teams[teamId].LastSequence = message.Sequence;
        State.Receipts.Add(key, receipt);
        return receipt;
    }

    /// <summary>
    /// The order of the checks matters. Fault needs no roster, RegisterRoster and Ready ignore the
    /// round number, and every command after SelectMoon needs a selected round.
    /// </summary>
    private void Execute(string id, ClientMessage message, DateTimeOffset now)
    {
        var team = State.Teams[id];
        var body = message.Body;
        if (message.Kind == CommandKind.Fault)
        {
            // Any known team can fault the match in any phase.
            State.Phase = MatchPhase.Faulted;
            return;
        }
        if (message.Kind == CommandKind.RegisterRoster)
        {
            Require(State.Phase == MatchPhase.Lobby, "Roster is locked after readiness.");
            // A roster has 1 to 4 players with distinct IDs and names of at most 80 characters.
            Require(body.Players.Count is >= 1 and <= 4 && body.Players.Select(p => p.Id).Distinct().Count() == body.Players.Count && body.Players.All(p => p.Name.Length <= 80), "Invalid roster.");
            Require(body.Players.Any(p => p.Id == body.Demon), "Demon must belong to the roster.");
            Require(!string.IsNullOrWhiteSpace(body.Fingerprint) && body.Fingerprint.Length <= 128, "Missing installation fingerprint.");
            team.Players = Wire.Clone(body.Players);
            team.Demon = body.Demon;
            team.Fingerprint = body.Fingerprint;
            // Registering again in the lobby clears Ready, so the demon must ready the team again.
            team.Ready = false;
            return;
        }
        Require(team.Players.Count > 0, "Register the roster first.");
        if (message.Kind == CommandKind.Ready)
        {
            Require(State.Phase == MatchPhase.Lobby && body.Actor == team.Demon, "Only the demon can ready a lobby.");
            // AllowSoloDevelopment skips the exact team-size requirement.
            Require(State.Options.AllowSoloDevelopment || team.Players.Count == State.Options.PlayersPerTeam, $"Exactly {State.Options.PlayersPerTeam} players per team are required (one demon, the others crewmates).");
            var other = State.Teams[Other(id)];
            // An empty opposing fingerprint means that team has not registered, so there is
            // nothing to compare yet.
            Require(other.Fingerprint.Length == 0 || other.Fingerprint == team.Fingerprint, "The two game/mod installations differ.");
            team.Ready = true;
            // The match enters Selection only once both teams are ready.
            if (State.Teams.Values.All(t => t.Ready)) State.Phase = MatchPhase.Selection;
            return;
        }
        // This applies to every later command, including delivery and offering receipts.
        Require(message.Round == State.Round, "Stale round.");
        if (message.Kind == CommandKind.SelectMoon)
        {
            Require(State.Phase == MatchPhase.Selection && body.Actor == team.Demon, "Moon selection is not allowed.");
            // SelectionIndex walks through the configured selection steps. Any action other than
            // "ban" is treated as a pick.
            var step = State.Options.Selection[State.SelectionIndex];
            Require(step.Team == id, "It is not your selection turn.");
            Require(AvailableMoons().Contains(body.Moon), "Moon is banned, played or unavailable.");
            if (step.Action == "ban") State.BannedMoons.Add(body.Moon);
            else
            {
                State.PlayedMoons.Add(body.Moon);
                // The seed depends only on the match ID and round number. The first 8 hex
                // characters of the hash are read as a uint, reduced mod 99,999,999 and then
                // raised by 1, so "0000000A" gives 11. Every seed lies in 1–99,999,999 and fits in
                // an int.
                State.Rounds.Add(new RoundState { Number = State.Round, Moon = body.Moon, Seed = (int)(Convert.ToUInt32(ManifestHash.Of(State.MatchId + ":" + State.Round).Substring(0, 8), 16) % 99_999_999) + 1 });
                // A pick ends selection for the round. The index still advances below.
                State.Phase = MatchPhase.Loading;
            }
            State.SelectionIndex++;
            return;
        }

        // Throws a RuleViolation while no round exists for the current number, for example before
        // any moon is picked.
        var round = CurrentRound();
        switch (message.Kind)
        {
            case CommandKind.HostPrepared:
                // Preparation can be reported repeatedly until launch.
                Require(State.Phase == MatchPhase.Loading && !round.Launched, "Round is not awaiting preparation.");
                team.Prepared = true;
                break;
            case CommandKind.RequestLaunch:
                Require(body.Actor == team.Demon && State.Phase == MatchPhase.Loading && !round.Launched, "Launch is not allowed.");
                Require(State.Teams.Values.All(t => t.Prepared), "Both hosts must finish preparing.");
                round.Launched = true;
                // Both teams receive a Launch delivery that references this event.
                foreach (var recipient in State.Teams.Keys) AddDelivery(recipient, DeliveryKind.Launch, message.EventId);
                break;
            case CommandKind.Generation:
                Require(id == "A" && State.Phase == MatchPhase.Loading && round.Launched && round.Manifest == null, "Only the reference can publish generation once.");
                var manifest = body.Manifest ?? throw new RuleViolation("Generation manifest missing.");
                ValidateManifest(manifest, round);
                // Team A counts as verified by publishing the manifest.
                round.Manifest = Wire.Clone(manifest); team.VerifiedGeneration = true;
                // AddDelivery returns the queued entry, so the assignment changes the delivery
                // already in the list.
                AddDelivery("B", DeliveryKind.Generation, message.EventId).Manifest = Wire.Clone(manifest);
                break;
            case CommandKind.GenerationAccepted:
                Require(id == "B" && State.Phase == MatchPhase.Loading && round.Manifest != null, "Generation verification is not expected.");
                // A mismatch rejects the command and the phase stays Loading.
                Require(body.Checksum == round.Manifest.Checksum, "Generation checksum mismatch; round remains blocked.");
                // Play begins only after B confirms the manifest.
                team.VerifiedGeneration = true; State.Phase = MatchPhase.Playing;
                break;
            case CommandKind.OfferPrepare:
                RequirePlayable(team); Require(body.Actor != team.Demon && team.Players.Any(p => p.Id == body.Actor), "Only a crewmate can offer scrap.");
                Require(body.ItemId.Length is > 0 and <= 180 && body.Value > 0 && body.Value <= State.Options.MaximumOfferingValue, "Invalid offering.");
                // The key has no round part. An item ID stays reserved for the team in later
                // rounds while its entry remains and is not cancelled.
                var offeringKey = OfferingKey(id, body.ItemId);
                Require(!State.Offerings.TryGetValue(offeringKey, out var reserved) || reserved.Cancelled, "This item is already reserved or consumed.");
                // A cancelled reservation is overwritten here with the new event ID and round.
                State.Offerings[offeringKey] = new OfferingState { Id = message.EventId, Team = id, Round = State.Round, ItemId = body.ItemId, Value = body.Value };
                AddDelivery(id, DeliveryKind.ConsumeOffering, message.EventId).ItemId = body.ItemId;
                break;
            case CommandKind.OfferConsumed:
            case CommandKind.OfferCancelled:
                // Only reservations from the current round can be resolved, so earlier-round
                // entries can never be consumed or cancelled.
                var offering = State.Offerings.Values.SingleOrDefault(o => o.Id == body.ReferenceId && o.Team == id && o.Round == State.Round);
                Require(offering != null && !offering.Cancelled, "Unknown or cancelled offering reservation.");
                // Once an offering is consumed, later consumption or cancellation receipts for it
                // are accepted without effect.
                if (!offering.Consumed)
                {
                    if (message.Kind == CommandKind.OfferCancelled) offering.Cancelled = true;
                    else { offering.Consumed = true; team.Credits = checked(team.Credits + offering.Value); round.Scores[id].Offerings = checked(round.Scores[id].Offerings + offering.Value); }
                    State.Deliveries.RemoveAll(d => d.Team == id && d.Kind == DeliveryKind.ConsumeOffering && d.ReferenceId == body.ReferenceId);
                }
                break;
            case CommandKind.Purchase:
                RequirePlayable(team); Require(body.Actor == team.Demon, "Only the demon can buy.");
                var product = State.Options.Products.SingleOrDefault(p => p.Id == body.ProductId) ?? throw new RuleViolation("Unknown product.");
                var upgrade = product.Kind == ProductKind.TeleporterRetention;
                Require(!upgrade || !team.TeleporterRetention, "Teleporter upgrade already owned.");
                Require(team.Credits >= product.Price, "Insufficient credits.");
                // For example, with MaximumPurchasesPerRound set to 2, a third purchase of any
                // product in the same round fails.
                Require(team.Purchases.Count(p => p.Round == State.Round) < State.Options.MaximumPurchasesPerRound, "Round purchase limit reached.");
                Require(team.Purchases.Count(p => p.Round == State.Round && p.ProductId == product.Id) < product.LimitPerRound, "Product round limit reached.");
                var last = team.Purchases.LastOrDefault(p => p.ProductId == product.Id);
                // The cooldown uses the last purchase of this product from any round, measured
                // against the caller's now.
                Require(last == null || (now - last.At).TotalSeconds >= product.CooldownSeconds, "Product cooldown active.");
                // Only products other than the teleporter upgrade and Supplies need a crewmate
                // target. Revive requires that crewmate to be dead, and every other such product
                // requires them to be alive.
                if (!upgrade && product.Kind != ProductKind.Supplies) Require(body.Target != team.Demon && team.Players.Any(p => p.Id == body.Target), "Choose an allied crewmate.");
                if (!upgrade && product.Kind != ProductKind.Supplies) Require(product.Kind == ProductKind.Revive ? team.DeadPlayers.Contains(body.Target) : !team.DeadPlayers.Contains(body.Target), "Target is not in the required life state.");
                team.Credits -= product.Price;
                // The teleporter upgrade stores target 0.
                team.Purchases.Add(new PurchaseRecord { Id = message.EventId, ProductId = product.Id, Price = product.Price, Round = State.Round, Target = upgrade ? 0 : body.Target, At = now });
                // The teleporter upgrade only sets a flag and queues no delivery.
                if (upgrade) { team.TeleporterRetention = true; break; }
                // Supplies go to the opposing host, and all other products go to the buyer's own
                // host.
                var target = product.Kind == ProductKind.Supplies ? Other(id) : id;
                var delivery = AddDelivery(target, product.Kind == ProductKind.Supplies ? DeliveryKind.Supplies : DeliveryKind.ApplyUpgrade, message.EventId);
                delivery.Product = Wire.Clone(product); delivery.Target = body.Target;
                if (product.Kind == ProductKind.Supplies)
                {
                    // The spawn is keyed by the purchase event ID and records the buyer as the
                    // responsible team, which gives kill credit in Death.
                    var spawn = new SpawnEvent { Id = message.EventId, Origin = SpawnOrigin.Demon, ResponsibleTeam = id, EnemyType = product.EnemyType, Outside = product.Outside };
                    Require(!round.Enemies.ContainsKey(spawn.Id), "Spawn already registered.");
                    delivery.Spawn = spawn; round.Enemies.Add(spawn.Id, Wire.Clone(spawn));
                }
                else if (product.Kind != ProductKind.Revive) team.Upgrades.Add(new UpgradeState { PurchaseId = message.EventId, Kind = product.Kind, Target = body.Target, Magnitude = product.Magnitude, Round = State.Round, Expires = product.Kind == ProductKind.TemporaryStamina ? now.AddSeconds(product.DurationSeconds) : null });
                // If the opponent has already finished the round, the delivery is dropped, but the
                // credits are still spent and the spawn stays registered.
                if (product.Kind == ProductKind.Supplies && State.Teams[target].FinishedRound) State.Deliveries.Remove(delivery);
                break;
            case CommandKind.Death:
                Require(State.Phase == MatchPhase.Playing && !team.FinishedRound, "Death outside an active round.");
                Require(body.Target != team.Demon && team.Players.Any(p => p.Id == body.Target), "Victim must be an allied crewmate.");
                Require(body.DeathId.Length is > 0 and <= 180, "Missing life/death identifier.");
                // A player counts as dead once until a revive delivery is confirmed or the round
                // advances.
                Require(!team.Deaths.Contains(body.DeathId) && !team.DeadPlayers.Contains(body.Target), "Death already counted.");
                team.Deaths.Add(body.DeathId); team.DeadPlayers.Add(body.Target); round.Scores[id].Deaths++;
                // The responsible team scores a kill only when the killer was an enemy it spawned
                // as demon, and the victim belongs to the other team.
                if (body.DirectEnemyKill && round.Enemies.TryGetValue(body.EnemyId, out var enemy) && enemy.Origin == SpawnOrigin.Demon && enemy.ResponsibleTeam == Other(id)) round.Scores[enemy.ResponsibleTeam].Kills++;
                break;
            case CommandKind.NaturalSpawn:
                // The pattern binds to State.Phase alone, so spawns need a launched round in
                // either Loading or Playing.
                Require(id == "A" && round.Launched && State.Phase is MatchPhase.Loading or MatchPhase.Playing, "Only the reference can publish natural spawns.");
                Require(body.Spawn != null && body.Spawn.Origin == SpawnOrigin.Natural && body.Spawn.ResponsibleTeam.Length == 0, "Invalid natural origin.");
                ValidateSpawn(body.Spawn); Require(round.Enemies.Values.Count(e => e.Origin == SpawnOrigin.Natural) < State.Options.MaximumNaturalSpawnsPerRound, "Natural spawn limit reached.");
                Require(!round.Enemies.ContainsKey(body.Spawn.Id), "Spawn already registered."); round.Enemies.Add(body.Spawn.Id, Wire.Clone(body.Spawn));
                // The spawn is registered even when B has finished, but then no delivery is
                // queued.
                if (!State.Teams["B"].FinishedRound) AddDelivery("B", DeliveryKind.NaturalSpawn, message.EventId).Spawn = Wire.Clone(body.Spawn);
                break;
            case CommandKind.DeliveryApplied:
                // A reference that is unknown or already removed is accepted as a no-op. A revived
                // player leaves the dead list only when the revive delivery is confirmed.
                var pending = State.Deliveries.SingleOrDefault(d => d.Id == body.ReferenceId && d.Team == id);
                if (pending != null) { Require(pending.Kind != DeliveryKind.ConsumeOffering, "Offering requires a consumption receipt."); if (pending.Kind == DeliveryKind.ApplyUpgrade && pending.Product?.Kind == ProductKind.Revive) team.DeadPlayers.Remove(pending.Target); State.Deliveries.Remove(pending); }
                break;
            case CommandKind.RoundFinished:
                Require(State.Phase == MatchPhase.Playing, "Round is not active.");
                // A team cannot end its round while any of its current-round reservations is still
                // open.
                Require(!State.Offerings.Values.Any(o => o.Team == id && o.Round == State.Round && !o.Consumed && !o.Cancelled), "Wait for pending offering receipts before ending the round.");
                Require(!double.IsNaN(body.RoundTime) && !double.IsInfinity(body.RoundTime) && body.RoundTime >= 0, "Invalid round end time.");
                round.EndTimes[id] = body.RoundTime; team.FinishedRound = true;
                // Unapplied deliveries for a finished team are discarded.
                State.Deliveries.RemoveAll(d => d.Team == id && d.Kind != DeliveryKind.ConsumeOffering);
                // The round advances only when both teams have finished.
                if (State.Teams.Values.All(t => t.FinishedRound)) AdvanceRound();
                break;
            default:
                throw new RuleViolation("Unsupported command.");
        }
    }

    /// <summary>
    /// The per-team projection reads State without changing it. An unknown id throws
    /// KeyNotFoundException from the dictionary rather than a RuleViolation.
    /// </summary>
    public TeamView View(string id, DateTimeOffset now)
    {
        var team = State.Teams[id];
        // CanLaunch compares round?.Launched with false, so it stays false while no round exists.
        var round = State.Rounds.LastOrDefault();
        var step = State.Phase == MatchPhase.Selection ? State.Options.Selection[State.SelectionIndex] : null;
        // VisibleScore subtracts DeathPenalty times deaths over all rounds, using long arithmetic.
        // For example, offerings of 300 with 2 deaths and a penalty of 50 give 200.
        var offerings = State.Rounds.Sum(r => r.Scores[id].Offerings);
        return new TeamView
        {
            MatchId = State.MatchId, Team = id, Phase = State.Phase, Round = State.Round, FinishedOwnRound = team.FinishedRound,
            GenerationVerified = State.Teams.Values.All(t => t.VerifiedGeneration), CanLaunch = State.Phase == MatchPhase.Loading && round?.Launched == false && State.Teams.Values.All(t => t.Prepared),
            Moon = State.Phase == MatchPhase.Selection ? -1 : round?.Moon ?? -1, Seed = round?.Seed ?? 0, Demon = team.Demon, Players = Wire.Clone(team.Players),
            Credits = team.Credits, TeleporterRetention = team.TeleporterRetention, OfferingTotal = offerings,
            VisibleScore = offerings - State.Rounds.Sum(r => (long)State.Options.DeathPenalty * r.Scores[id].Deaths),
            SelectionTeam = step?.Team ?? string.Empty, SelectionAction = step?.Action ?? string.Empty, AvailableMoons = AvailableMoons(),
            Shop = Wire.Clone(State.Options.Products), Purchases = Wire.Clone(team.Purchases), Upgrades = Wire.Clone(team.Upgrades.Where(u => !u.Expires.HasValue || u.Expires > now).ToList()),
            Results = State.Phase != MatchPhase.Finished ? null : State.Teams.Keys.Select(teamId => new TeamResult { Team = teamId, Score = State.Rounds.Sum(r => r.Scores[teamId].Total(State.Options)), Rounds = State.Rounds.Select(r => Wire.Clone(r.Scores[teamId])).ToList() }).OrderByDescending(result => result.Score).ToList(),
        };
    }

    /// <summary>
    /// Returns only deliveries for the current round.
    /// </summary>
    public List<Delivery> Pending(string id) => Wire.Clone(State.Deliveries.Where(d => d.Team == id && d.Round == State.Round).ToList());

    /// <summary>
    /// Clears the deliveries of both teams. When Round is 3 the match finishes here and the
    /// per-team flags are left unchanged.
    /// </summary>
    private void AdvanceRound()
    {
        State.Deliveries.Clear();
        if (State.Round == 3) { State.Phase = MatchPhase.Finished; return; }
        // Bans are cleared but PlayedMoons are kept, so a played moon stays unavailable for later
        // rounds.
        State.Round++; State.SelectionIndex = 0; State.BannedMoons.Clear();
        // Credits, purchases and readiness carry over, and only PermanentStamina upgrades survive
        // the reset.
        foreach (var team in State.Teams.Values) { team.FinishedRound = team.VerifiedGeneration = team.Prepared = false; team.DeadPlayers.Clear(); team.Upgrades.RemoveAll(upgrade => upgrade.Kind != ProductKind.PermanentStamina); }
        State.Phase = MatchPhase.Selection;
    }
    private void RequirePlayable(TeamState team) => Require(State.Phase == MatchPhase.Playing && !team.FinishedRound, "Your round is not active.");
    private RoundState CurrentRound() => State.Rounds.LastOrDefault(r => r.Number == State.Round) ?? throw new RuleViolation("No moon selected.");
    /// <summary>
    /// Except also drops duplicate entries in the configured moon list.
    /// </summary>
    private List<int> AvailableMoons() => State.Options.Moons.Except(State.PlayedMoons).Except(State.BannedMoons).ToList();
    private static string OfferingKey(string team, string item) => team + ":" + item;
    /// <summary>
    /// Returns the added entry so callers can attach a manifest, product or spawn to it.
    /// </summary>
    private Delivery AddDelivery(string team, DeliveryKind kind, string reference) { var delivery = new Delivery { Team = team, Kind = kind, Round = State.Round, ReferenceId = reference }; State.Deliveries.Add(delivery); return delivery; }


    private void ValidateManifest(GenerationManifest manifest, RoundState round)
    {
        // The manifest must match the round's moon and seed, and the geometry checksum must be 64
        // characters long.
        Require(manifest.Moon == round.Moon && manifest.Seed == round.Seed && manifest.Dungeon >= 0 && manifest.GeometryChecksum.Length == 64, "Manifest generation parameters differ.");
        // Allows at most 2000 scrap items, each with a unique ID, and no item may exceed the
        // maximum offering value.
        Require(manifest.Scrap.Count <= 2000 && manifest.Scrap.All(i => i.Id.Length > 0 && i.Id.Length <= 128 && i.ItemType >= 0 && i.Value >= 0 && i.Value <= State.Options.MaximumOfferingValue && Finite(i.Position) && Finite(i.Rotation) && ValidOrientation(i.Orientation)) && manifest.Scrap.Select(i => i.Id).Distinct().Count() == manifest.Scrap.Count, "Invalid scrap manifest.");
        Require(manifest.Hazards.Count <= 1000 && manifest.Hazards.All(h => h.Prefab >= 0 && h.TerminalCode.Length <= 32 && Finite(h.Position) && Finite(h.Rotation) && ValidOrientation(h.Orientation)), "Invalid hazard manifest.");
        // The checksum is recomputed from the manifest itself, which is the value B must later
        // echo back.
        Require(manifest.Checksum == ManifestHash.Compute(manifest), "Manifest checksum is invalid.");
    }
    private static void ValidateSpawn(SpawnEvent spawn) => Require(spawn.Id.Length is > 0 and <= 128 && spawn.EnemyType.Length is > 0 and <= 128 && Finite(spawn.Position) && !double.IsNaN(spawn.RoundTime) && !double.IsInfinity(spawn.RoundTime) && spawn.RoundTime >= 0 && !float.IsNaN(spawn.RotationY) && !float.IsInfinity(spawn.RotationY), "Invalid spawn parameters.");
    /// <summary>
    /// Each component must be finite and below 100,000 in absolute value.
    /// </summary>
    private static bool Finite(Vec3 vector) => new[] { vector.X, vector.Y, vector.Z }.All(v => !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < 100_000);
    /// <summary>
    /// A null orientation is allowed. Otherwise every component must be within 1.001 and the
    /// squared norm within 0.001 of 1, so (0,0,0,1) passes and (0.5,0.5,0.5,0.4), whose squared
    /// norm is 0.91, fails.
    /// </summary>
    private static bool ValidOrientation(Rotation4 value) => value == null || (new[] { value.X, value.Y, value.Z, value.W }.All(v => !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) <= 1.001f) && Math.Abs(value.X * value.X + value.Y * value.Y + value.Z * value.Z + value.W * value.W - 1) < 0.001f);
    /// <summary>
    /// Any id other than "A" maps to "A".
    /// </summary>
    private static string Other(string id) => id == "A" ? "B" : "A";
    /// <summary>
    /// Throws RuleViolation, which Apply turns into a rejected receipt after restoring state.
    /// </summary>
    private static void Require(bool condition, string message) { if (!condition) throw new RuleViolation(message); }
}
