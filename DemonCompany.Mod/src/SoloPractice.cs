/*
 * Runs an offline practice match for one local player, plus an end-to-end in-game test of it.
 * SoloPractice keeps a local MatchEngine with a placeholder id that carries the demon role
 * whenever the player is Crewmate. It accepts only offering commands, moves the player across the
 * cabin partition and spawns tagged scrap. SoloPracticeProbe.Run steps the Exercise coroutine by
 * hand. Exercise then walks the real game systems in order: side switching and the physical wall,
 * purchases, pickup, teleporters, deposit, terminal credits, saving and the menu. Later steps
 * depend on state left by earlier ones, such as the single spawned item and the balance after the
 * first purchase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections;
using BepInEx;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using Object = UnityEngine.Object;

namespace DemonCompany.Mod;

/// <summary>
/// Offline session backed by a local engine. Team A holds the player and a placeholder id, starting
/// in the Playing phase with round 1 already launched.
/// </summary>
internal sealed class SoloPractice
{
    private readonly MatchEngine _engine;
    private readonly ulong _player;
    private readonly ulong _inactiveRole;
    /// <summary>
    /// Delivery ids already handled and the ids they consumed; filled only through MarkApplied and
    /// read by WasApplied and WasConsumed.
    /// </summary>
    private readonly HashSet<string> _applied = new();
    private readonly HashSet<string> _consumed = new();
    /// <summary>
    /// Scrap spawned by SpawnItem; entries for destroyed items are pruned on the next spawn.
    /// </summary>
    internal readonly List<GrabbableObject> Items = new();
    public bool IsDemon { get; private set; }

    public SoloPractice(ulong player, string name)
    {
        _player = player;
        // Uses 1 for player 0 and 0 otherwise, so the placeholder id never equals the player's.
        _inactiveRole = player == 0 ? 1UL : 0UL;
        // A fresh engine supplies a default state under a random match id; that state is edited
        // below and then wrapped in a second engine.
        var state = new MatchEngine("solo-practice-" + Guid.NewGuid().ToString("N"), new MatchOptions()).State;
        state.Phase = MatchPhase.Playing;
        state.Rounds.Add(new RoundState { Number = 1, Launched = true });
        state.Teams["A"].Players = new()
        {
            new PlayerInfo { Id = player, Name = name },
            new PlayerInfo { Id = _inactiveRole, Name = "Role inactif (test solo)" },
        };
        // The placeholder holds the demon role, so the player starts as Crewmate.
        state.Teams["A"].Demon = _inactiveRole;
        _engine = new MatchEngine(state);
    }

    public TeamView View()
    {
        var view = _engine.View("A", DateTimeOffset.UtcNow);
        // The shop is emptied in every view handed out.
        view.Shop.Clear();
        return view;
    }

    public List<Delivery> Pending() => _engine.Pending("A");
    public bool WasApplied(string id) => _applied.Contains(id);
    public bool WasConsumed(string id) => _consumed.Contains(id);
    public void MarkApplied(string id, string? consumed = null)
    {
        _applied.Add(id);
        if (consumed != null) _consumed.Add(consumed);
    }

    public string Enqueue(CommandKind kind, CommandBody body, string? eventId)
    {
        // Only offering-related kinds reach the engine; anything else is rejected before a message
        // is built.
        if (kind is not (CommandKind.OfferPrepare or CommandKind.OfferConsumed or CommandKind.NaturalSpawn))
            throw new InvalidOperationException("Test solo : seules les offrandes sont actives.");
        // Each message takes the team's last sequence plus one and is fixed to round 1, the round
        // the constructor launched.
        var message = new ClientMessage
        {
            MatchId = _engine.State.MatchId,
            InstanceId = "offline",
            Round = 1,
            EventId = eventId ?? Guid.NewGuid().ToString("N"),
            Sequence = _engine.State.Teams["A"].LastSequence + 1,
            Kind = kind,
            Body = body,
        };
        var receipt = _engine.Apply("A", message, DateTimeOffset.UtcNow);
        // A rejected message throws with the engine's error, so callers never get back an id the
        // engine refused.
        if (!receipt.Accepted) throw new InvalidOperationException(receipt.Error);
        return message.EventId;
    }

    public void SwitchRole(bool demon, Cabin cabin)
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        if (player.isPlayerDead || player.inTerminalMenu || player.inSpecialInteractAnimation ||
            player.currentlyHeldObjectServer != null)
            throw new InvalidOperationException("Ferme le terminal et pose ton objet avant de changer de cote.");
        // The spot is found before any state changes, so a failure leaves the role and position
        // untouched.
        if (!cabin.TryReturnPosition(player, demon, out var spot))
            throw new InvalidOperationException("Aucun point libre de ce cote de la cloison.");
        // Switching sides moves the demon id between the player and the placeholder.
        IsDemon = demon; _engine.State.Teams["A"].Demon = demon ? _player : _inactiveRole;
        player.TeleportPlayer(spot, false, 0, true, true);
    }

    public GrabbableObject SpawnItem(int value)
    {
        if (value is < 1 or > 10000) throw new ArgumentException("Valeur autorisee : 1 a 10000.");
        if (IsDemon) throw new InvalidOperationException("Passe cote Crewmate avec F7 pour creer du butin.");
        // Destroyed Unity objects compare equal to null, so sold or removed items stop counting
        // toward the 20-item limit.
        Items.RemoveAll(item => item == null);
        if (Items.Count >= 20) throw new InvalidOperationException("Vends les objets existants (20 maximum). Relance le test pour repartir a zero.");
        var player = GameNetworkManager.Instance.localPlayerController;
        if (player.isPlayerDead || player.inTerminalMenu || player.inSpecialInteractAnimation)
            throw new InvalidOperationException("Ferme le terminal avant de creer du butin.");
        // Candidates are one-handed scrap with a PhysicsProp; the stable OrderBy puts Big bolt
        // first when present, otherwise the first candidate in list order wins.
        var prefab = StartOfRound.Instance.allItemsList.itemsList
            .Where(item => item != null && item.isScrap && item.spawnPrefab != null &&
                !item.twoHanded && item.spawnPrefab.GetComponent<PhysicsProp>() != null)
            .OrderBy(item => item.itemName == "Big bolt" ? 0 : 1).FirstOrDefault()
            ?? throw new InvalidOperationException("Aucun prefab de butin simple disponible.");
        var item = UnityEngine.Object.Instantiate(prefab.spawnPrefab,
            player.transform.position + player.transform.forward * 0.65f + Vector3.up * 0.4f,
            Quaternion.identity).GetComponent<GrabbableObject>();
        item.scrapValue = value;
        // The value and a fresh practice- id are set on the instance before it is spawned on the
        // network.
        var tag = item.gameObject.AddComponent<ScrapTag>();
        tag.LogicalId = "practice-" + Guid.NewGuid().ToString("N");
        item.NetworkObject.Spawn();
        item.SetScrapValue(value);
        Items.Add(item);
        return item;
    }
}

internal static class SoloPracticeProbe
{
    /// <summary>
    /// Steps the exercise, and the routines it yields, by hand because C# cannot yield inside a
    /// try that has a catch. Any exception ends the run with a single failure line instead of
    /// escaping the coroutine.
    /// </summary>
    internal static IEnumerator Run(GameRuntime runtime)
    {
        // The enumerator being stepped; a nested routine replaces it while its caller waits on the
        // stack.
        var exercise = Exercise(runtime);
        var callers = new Stack<IEnumerator>();
        while (true)
        {
            object? current = null;
            string? failure = null;
            bool moved = false;
            // Only MoveNext and Current are guarded, which keeps the yield below outside any try
            // with a catch.
            try
            {
                moved = exercise.MoveNext();
                if (moved) current = exercise.Current;
            }
            catch (Exception ex)
            {
                failure = ex.ToString();
            }
            if (failure != null)
            {
                runtime.Log.LogError("UNITY_SOLO_PRACTICE_FAILED " + failure);
                yield break;
            }
            // When a nested routine ends, its caller resumes on the next pass; when the outermost
            // one ends, the loop stops without logging.
            if (!moved) { if (callers.Count == 0) yield break; exercise = callers.Pop(); continue; }
            // Unity waits such as WaitForSecondsRealtime are CustomYieldInstructions that also
            // implement IEnumerator, so they go to Unity instead of being stepped here; yield
            // return PickUp(...) is stepped inline, while its own waits still reach Unity.
            if (current is IEnumerator nested and not CustomYieldInstruction) { callers.Push(exercise); exercise = nested; continue; }
            yield return current;
        }
    }

    private static IEnumerator Exercise(GameRuntime runtime)
    {
        var practice = runtime.PracticeSession ?? throw new InvalidOperationException("Solo practice was not initialized.");
        var cabin = runtime.DemonCabin!;
        var player = GameNetworkManager.Instance.localPlayerController;
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // Gives the scene three real-time seconds before the first lookup.
        yield return new WaitForSecondsRealtime(3);
        var teleporters = UnityEngine.Object.FindObjectsOfType<ShipTeleporter>();
        // Single throws unless there is exactly one inverse teleporter and exactly one normal
        // teleporter.
        var inverse = teleporters.Single(pad => pad.isInverseTeleporter);
        var normal = teleporters.Single(pad => !pad.isInverseTeleporter);
        // The inverse pad must send players out from the Crewmate side, while its button sits
        // inside the cabin.
        if (cabin.IsOnDemonSide(inverse.teleportOutPosition.position) ||
            !cabin.Contains(inverse.buttonTrigger.transform.position))
            throw new InvalidOperationException("Inverse platform and button are on the wrong sides of the partition.");
        if (runtime.Coordinator != null || practice.IsDemon)
            throw new InvalidOperationException("Practice must start offline as Crewmate.");
        // Demon side first and Crewmate second, so the loop ends with the player as Crewmate.
        foreach (bool demon in new[] { true, false })
        {
            runtime.TerminalCommand(demon ? "dvd test demon" : "dvd test crew");
            yield return new WaitForSecondsRealtime(1);
            if (practice.IsDemon != demon ||
                cabin.IsOnDemonSide(player.transform.position) != demon)
                throw new InvalidOperationException("Side switch did not place the player safely: " +
                    runtime.Notice + " special=" + player.inSpecialInteractAnimation +
                    " held=" + player.currentlyHeldObjectServer);
            // Puts the player near the partition on the chosen side, at local z -0.95 for the
            // demon side or 1.4 for Crewmate, 0.03 above the cabin root.
            player.TeleportPlayer(
                cabin.Root.transform.TransformPoint(0, 0.03f, demon ? -0.95f : 1.4f),
                false, 0, false, true);
            int before = runtime.ConfinementCorrections;
            float until = Time.realtimeSinceStartup + 1;
            while (Time.realtimeSinceStartup < until)
            {
                // For one real second the controller walks toward local z zero at 4 units per
                // second, plus forward on the demon side and minus forward on the Crewmate side;
                // any frame on the other side fails.
                player.thisController.Move((demon ? 1 : -1) * cabin.Root.transform.forward *
                    (4 * Time.deltaTime));
                if (cabin.IsOnDemonSide(player.transform.position) != demon)
                    throw new InvalidOperationException("Physical partition was crossed.");
                yield return null;
            }
            // An unchanged correction counter means the wall itself stopped the player, not the
            // confinement code.
            if (runtime.ConfinementCorrections != before)
                throw new InvalidOperationException("Side switch caused confinement corrections.");
        }
        // Returns the player to a Crewmate spot after the wall test pushed them against the
        // partition.
        practice.SwitchRole(false, cabin);
        BuyFlashlight(terminal);
        int balanceBeforeOffering = terminal.groupCredits;
        var game = GameNetworkManager.Instance;
        string saveFile = game.currentSaveFileName;
        // With a confirmed total of 0, a practice Apply must leave the post-purchase balance as it
        // is instead of reopening the 100-credit start.
        new OfferingCredits(runtime.View, saveFile, practice: true).Apply(terminal, 0);
        if (terminal.groupCredits != balanceBeforeOffering)
            throw new InvalidOperationException("Reopening the starting budget reset the balance after a purchase.");
        runtime.TerminalCommand("dvd test item 125");
        // Single also asserts that exactly one practice item exists.
        var item = practice.Items.Single();
        var trayPoint = cabin.Tray.position + Vector3.up * 0.2f;
        Settle(item, trayPoint);
        yield return new WaitForSecondsRealtime(1);
        // Scrap lying on the tray without being carried must not be sold: no credits, no balance
        // change, and the item still present.
        if (runtime.View.Credits != 0 || terminal.groupCredits != balanceBeforeOffering || item == null)
            throw new InvalidOperationException("Uncarried scrap was sold.");
        yield return PickUp(item, player, cabin);
        // Must be refused while the item is held; only IsDemon is checked afterwards.
        runtime.TerminalCommand("dvd test demon");
        if (practice.IsDemon)
            throw new InvalidOperationException("Role switch accepted a held object.");
        // Calls the private inverse-teleport method directly with the player's id and position,
        // then expects the player inside the factory, still holding the item.
        typeof(ShipTeleporter).GetMethod("TeleportPlayerOutWithInverseTeleporter",
            BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(inverse,
            new object[] { (int)player.playerClientId, player.transform.position });
        if (player.currentlyHeldObjectServer != item || item.isInShipRoom || item.isInElevator ||
            !player.isInsideFactory)
            throw new InvalidOperationException("Inverse transfer did not retain and move the inventory.");
        // Without TeleporterRetention, the normal teleporter must leave the player empty-handed.
        ReturnPlayer(normal);
        if (player.currentlyHeldObjectServer != null || item.isHeld)
            throw new InvalidOperationException("Base return teleporter did not drop the inventory.");
        yield return new WaitForSecondsRealtime(1);
        practice.SwitchRole(false, cabin);
        yield return PickUp(item, player, cabin);
        // With retention on, the same return must keep the item and bring it into the ship room;
        // the flag is cleared right after.
        runtime.View.TeleporterRetention = true;
        ReturnPlayer(normal);
        if (player.currentlyHeldObjectServer != item || !item.isInShipRoom || !item.isInElevator)
            throw new InvalidOperationException("Upgraded return teleporter did not retain and move the inventory.");
        runtime.View.TeleporterRetention = false;
        // Marks the terminal object in use while terminalInUse stays false, the case in which
        // OfferingCredits.Apply holds credits back.
        terminal.placeableObject.inUse = true;
        player.DiscardHeldObject(true, null, trayPoint, true);
        yield return new WaitForSecondsRealtime(2);
        // After the deposit the item is gone and both credits and visible score read 125, while
        // the terminal balance must still wait.
        if (item != null || runtime.View.Credits != 125 || runtime.View.VisibleScore != 125)
            throw new InvalidOperationException("Native deposit did not consume the item and credit both entries exactly once.");
        if (terminal.groupCredits != balanceBeforeOffering)
            throw new InvalidOperationException("Offering credits were applied during a remote terminal session.");
        // Once the terminal is freed, the pending 125 must reach the balance exactly once and the
        // engine queue must be empty.
        terminal.placeableObject.inUse = false;
        yield return new WaitForSecondsRealtime(1);
        if (runtime.View.Credits != 125 || terminal.groupCredits != balanceBeforeOffering + 125 ||
            practice.Pending().Count != 0)
            throw new InvalidOperationException("Offering was duplicated or left pending.");
        // A later purchase must not be undone by a following Apply, since nothing is pending any
        // more.
        BuyFlashlight(terminal);
        int afterPurchase = terminal.groupCredits;
        yield return new WaitForSecondsRealtime(1);
        if (terminal.groupCredits != afterPurchase || runtime.View.Credits != 125)
            throw new InvalidOperationException("Native spending was overwritten or affected demon credits.");
        // Save through the game, then reload the offering state: the native
        // balance and already-credited offering total must win.
        typeof(GameNetworkManager).GetMethod("SaveGameValues",
            BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(game, null);
        // A fresh non-practice instance is expected to read the credited total that the save
        // stored, find nothing pending and leave the saved balance alone.
        var restarted = new OfferingCredits(runtime.View, saveFile, false);
        restarted.Apply(terminal, runtime.View.OfferingTotal);
        if (ES3.Load<int>("GroupCredits", saveFile, -1) != afterPurchase || terminal.groupCredits != afterPurchase)
            throw new InvalidOperationException("Reloading the native balance and offering total reapplied spent credits.");
        // Developer preview: open the menu, capture it, then check that the
        // player's controls are restored.
        bool move = player.disableMoveInput, look = player.disableLookInput, interact = player.disableInteract;
        runtime.ToggleUi();
        yield return new WaitForSecondsRealtime(1);
        // The screenshot and its wait happen only outside batch mode; the input check after
        // closing the menu runs either way.
        if (!UnityEngine.Application.isBatchMode)
        {
            string folder = Path.Combine(Paths.ConfigPath, "DemonCompany", "previews");
            Directory.CreateDirectory(folder);
            UnityEngine.ScreenCapture.CaptureScreenshot(Path.Combine(folder, "solo-practice.png"));
            yield return new WaitForSecondsRealtime(0.5f);
        }
        runtime.ToggleUi();
        if (player.disableMoveInput != move || player.disableLookInput != look ||
            player.disableInteract != interact)
            throw new InvalidOperationException("Practice menu failed to restore controls.");
        runtime.Log.LogInfo("UNITY_SOLO_PRACTICE_OK offline=true bothSides=true physicalWall=true nativePickup=true nativeDeposit=true credits=125 score=125 noDoubleCredit=true heldRoleSwitchRejected=true menuInputRestored=true teleporterInventory=true terminalCredits=true nativePurchase=true creditSave=true");
    }

    private static void BuyFlashlight(Terminal terminal)
    {
        int before = terminal.groupCredits;
        // One more order is expected, and the dropship count is checked against the same number.
        int expectedCount = terminal.orderedItemsFromTerminal.Count + 1;
        terminal.terminalInUse = true;
        try
        {
            foreach (string word in new[] { "flashlight", "confirm" })
            {
                // Mimics typing: each word is appended to the screen text without change events
                // and textAdded is set to its length before submitting, first the item and then
                // the confirmation.
                terminal.screenText.SetTextWithoutNotify(terminal.currentText + word);
                terminal.textAdded = word.Length;
                terminal.OnSubmit();
            }
        }
        finally
        {
            terminal.terminalInUse = false;
        }
        // The newest order must resolve to Flashlight and the balance must have dropped.
        if (terminal.orderedItemsFromTerminal.Count != expectedCount ||
            terminal.numberOfItemsInDropship != expectedCount ||
            terminal.buyableItemsList[terminal.orderedItemsFromTerminal.Last()].itemName != "Flashlight" ||
            terminal.groupCredits >= before)
            throw new InvalidOperationException("The terminal balance did not pay for a native flashlight order.");
    }

    private static IEnumerator PickUp(GrabbableObject item, PlayerControllerB player, Cabin cabin)
    {
        // Drops the item 0.65 to the cabin's right of the player, so it lands beside them.
        Settle(item, player.transform.position + cabin.Root.transform.right * 0.65f +
            Vector3.up * 0.1f);
        yield return new WaitForSecondsRealtime(0.5f);
        // Aims the camera at the item's collider so the private BeginGrabObject, invoked next,
        // targets it; two seconds are allowed for the grab.
        player.gameplayCamera.transform.LookAt(item.GetComponentInChildren<Collider>().bounds.center);
        typeof(PlayerControllerB).GetMethod("BeginGrabObject",
            BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(player, null);
        yield return new WaitForSecondsRealtime(2);
        if (player.currentlyHeldObjectServer != item || !item.isHeld)
            throw new InvalidOperationException("Native pickup failed.");
    }

    private static void ReturnPlayer(ShipTeleporter teleporter)
    {
        // Steps the private beamUpPlayer coroutine synchronously: the first MoveNext must yield
        // and the second must finish, so the transfer completes after one yield without waiting on
        // what it yielded.
        var method = typeof(ShipTeleporter).GetMethod("beamUpPlayer", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var transfer = (IEnumerator)method.Invoke(teleporter, null)!;
        if (!transfer.MoveNext() || transfer.MoveNext())
            throw new InvalidOperationException("Return teleporter did not complete.");
    }

    /// <summary>
    /// Places the item at a world point and marks its fall as finished there, using the local
    /// position for the fall targets; SyncTransforms lets physics see the new position at once.
    /// </summary>
    private static void Settle(GrabbableObject item, Vector3 point)
    {
        item.transform.position = point;
        item.startFallingPosition = item.targetFloorPosition = item.transform.localPosition;
        item.fallTime = 1;
        item.hasHitGround = item.reachedFloorTarget = true;
        Physics.SyncTransforms();
    }
}
