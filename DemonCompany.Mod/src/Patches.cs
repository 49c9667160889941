/*
 * Harmony patches that bend the game's native flow to the mod's mode whenever GameRuntime.Instance
 * reports ModeEnabled; with no runtime or the mode off, nearly every prefix lets the original run
 * unchanged. One group tags the enemy whose code is running in a thread-static context, so a later
 * KillPlayer can report the death together with that enemy. Others gate the clock, lever, round
 * start, moon change and door opening on runtime phase and fault state, keep a reference round
 * loaded, provide teleporters, and change what teleports do to inventories. The last group lets
 * the host and mirror spawn enemies only when the runtime allows it, using SpawnScope.Current to
 * recognise spawns that SpawnService started.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using Unity.Netcode;
using UnityEngine;

namespace DemonCompany.Mod;

[HarmonyPatch]
internal static class DirectEnemyDamagePatch
{
    /// <summary>
    /// Maps each scanned type to its first instance field of an EnemyAI type, or to null for an
    /// EnemyAI subclass that has no such field. TargetMethods fills it while patching and Prefix
    /// reads it, so every patched declaring type has an entry.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo?> EnemyFields = new();

    /// <summary>
    /// Reads the IL of every declared instance method on EnemyAI types and on types holding an
    /// EnemyAI field. A method is patched when it directly calls PlayerControllerB.KillPlayer or
    /// DamagePlayer.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var readInstructions = typeof(PatchProcessor).GetMethods(BindingFlags.Public | BindingFlags.Static).Single(
            method => method.Name == "GetOriginalInstructions" && method.GetParameters().Length == 2 &&
                !method.GetParameters()[1].ParameterType.IsByRef);
        foreach (var type in typeof(EnemyAI).Assembly.GetTypes())
        {
            var owner = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(field => typeof(EnemyAI).IsAssignableFrom(field.FieldType));
            if (!typeof(EnemyAI).IsAssignableFrom(type) && owner is null) continue;
            EnemyFields[type] = owner;
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Abstract and extern methods have no body, and open generic methods cannot be
                // read here, so both are skipped.
                if (method.ContainsGenericParameters || method.GetMethodBody() is null) continue;
                var instructions = (IEnumerable<CodeInstruction>)readInstructions.Invoke(null, new object?[] { method, null })!;
                if (instructions.Any(instruction => instruction.operand is MethodInfo native &&
                    native.DeclaringType == typeof(PlayerControllerB) &&
                    (native.Name == nameof(PlayerControllerB.KillPlayer) || native.Name == nameof(PlayerControllerB.DamagePlayer))))
                    yield return method;
            }
        }
    }

    /// <summary>
    /// The previous context is saved before the mode check, so the Finalizer restores the same
    /// value in every case, including nested patched calls.
    /// </summary>
    private static void Prefix(object __instance, out EnemyAI? __state)
    {
        __state = DirectDamageContext.Current;
        if (GameRuntime.Instance?.ModeEnabled != true) return;
        // An enemy instance marks itself. Otherwise the owner field is read; a null value keeps
        // the enemy already in context (a player's DamagePlayer called by an enemy's attack).
        if (__instance is EnemyAI enemy) DirectDamageContext.Current = enemy;
        else if (EnemyFields.TryGetValue(__instance.GetType(), out var owner) && owner?.GetValue(__instance) is EnemyAI held)
            DirectDamageContext.Current = held;
    }

    /// <summary>
    /// Finalizers run whether or not the method threw, so the context is always unwound. Returning
    /// __exception unchanged rethrows any error.
    /// </summary>
    private static Exception? Finalizer(Exception? __exception, EnemyAI? __state)
    {
        DirectDamageContext.Current = __state;
        return __exception;
    }
}

/// <summary>
/// The enemy whose method is running on this thread, set by DirectEnemyDamagePatch.
/// </summary>
internal static class DirectDamageContext
{
    /// <summary>
    /// ThreadStatic gives each thread its own value, and it is null on threads that never set it.
    /// </summary>
    [ThreadStatic]
    public static EnemyAI? Current;
}

/// <summary>
/// The Prefix captures whether the player was already dead and which enemy context is active. The
/// Postfix reports only an alive-to-dead transition on the owning client. For example, calling
/// KillPlayer on a player who is already dead leaves Dead true, so nothing is reported.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
internal static class PlayerDeathPatch
{
    private static void Prefix(PlayerControllerB __instance, out Snapshot __state) =>
        __state = new Snapshot { Dead = __instance.isPlayerDead, Enemy = DirectDamageContext.Current };

    private static void Postfix(PlayerControllerB __instance, Snapshot __state)
    {
        if (GameRuntime.Instance?.ModeEnabled == true && !__state.Dead && __instance.isPlayerDead && __instance.IsOwner)
            GameRuntime.Instance.ReportLocalDeath(__instance, __state.Enemy);
    }

    private sealed class Snapshot
    {
        public bool Dead;
        public EnemyAI? Enemy;
    }
}

/// <summary>
/// With the mode on, time advances only while not faulted and the phase is Playing. A null View
/// makes the comparison false, which stops the clock.
/// </summary>
[HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.MoveTimeOfDay))]
internal static class MatchClockPatch
{
    private static bool Prefix()
    {
        var runtime = GameRuntime.Instance;
        return runtime?.ModeEnabled != true || (!runtime.Faulted && runtime.View?.Phase == MatchPhase.Playing);
    }
}

[HarmonyPatch(typeof(StartMatchLever), nameof(StartMatchLever.Start))]
internal static class NativeLeverSetupPatch
{
    private static void Postfix(StartMatchLever __instance)
    {
        // A lever without a trigger gets no control. An existing NativeLeverControl is reused, so
        // a repeated Start does not add a second one.
        if (__instance.triggerScript == null) return;
        var control = __instance.GetComponent<NativeLeverControl>()
            ?? __instance.gameObject.AddComponent<NativeLeverControl>();
        control.Initialize(__instance.triggerScript);
    }
}

[HarmonyPatch]
internal static class NativeLeverInteractionPatch
{
    /// <summary>
    /// Each name is resolved with AccessTools.Method, and the Prefix skips all five while the mode
    /// is enabled.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() =>
        new[] { "BeginHoldingInteractOnLever", "LeverAnimation", "PullLever", "StartGame", "EndGame" }
            .Select(name => AccessTools.Method(typeof(StartMatchLever), name));

    private static bool Prefix() => GameRuntime.Instance?.ModeEnabled != true;
}

[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGameValues))]
internal static class OfferingCreditsSavePatch
{
    /// <summary>
    /// Every call to the ES3.Save overload matching (string, int, string) is rerouted to Save
    /// below. Save has the same parameter list, so the IL stack stays balanced.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.MethodReplacer(
            instructions,
            new Action<string, int, string>(ES3.Save).Method,
            AccessTools.Method(typeof(OfferingCreditsSavePatch), nameof(Save)));

    /// <summary>
    /// Only the "GroupCredits" key is offered to TerminalOfferingCredits. If that object is absent
    /// or TrySave returns false, the value goes to ES3.Save as usual, as do all other keys.
    /// </summary>
    private static void Save(string key, int value, string saveFile)
    {
        if (key == "GroupCredits" &&
            GameRuntime.Instance?.TerminalOfferingCredits?.TrySave(key, value, saveFile) == true)
            return;
        ES3.Save(key, value, saveFile);
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
internal static class ReferenceDeparturePatch
{
    private static void Prefix()
    {
        if (GameRuntime.Instance?.ModeEnabled == true)
            GameRuntime.Instance.NativeShipLeaving();
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
internal static class TeamDeparturePatch
{
    /// <summary>
    /// Harmony still runs postfixes when a prefix skips the original. NativeShipDeparted is
    /// therefore gated on HoldingReference, not on whether ShipHasLeft actually ran.
    /// </summary>
    private static bool Prefix() => GameRuntime.Instance?.DeferReferenceDeparture() != true;

    private static void Postfix()
    {
        if (GameRuntime.Instance?.ModeEnabled == true && !GameRuntime.Instance.HoldingReference)
            GameRuntime.Instance.NativeShipDeparted();
    }
}

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DetectElevatorIsRunning))]
internal static class RetainReferenceEnemiesPatch
{
    /// <summary>
    /// Both RoundManager methods are skipped while HoldingReference is true and run normally
    /// otherwise, including when no runtime exists.
    /// </summary>
    private static bool Prefix() => GameRuntime.Instance?.HoldingReference != true;
}

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.UnloadSceneObjectsEarly))]
internal static class RetainReferenceObjectsPatch
{
    private static bool Prefix() => GameRuntime.Instance?.HoldingReference != true;
}

[HarmonyPatch]
internal static class ShipTeleporterEquipmentPatch
{
    /// <summary>
    /// The private SpawnUnlockable method is resolved once by name and invoked by reflection.
    /// </summary>
    private static readonly MethodInfo SpawnUnlockable = AccessTools.Method(
        typeof(StartOfRound), "SpawnUnlockable");

    /// <summary>
    /// Patching both loading and furniture reset makes the teleporter treatment repeat after a
    /// reset.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.LoadUnlockables));
        yield return AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.ResetShipFurniture));
    }

    private static void Postfix(StartOfRound __instance)
    {
        if (GameRuntime.Instance?.ModeEnabled != true) return;
        var unlockables = __instance.unlockablesList.unlockables;
        for (var number = 0; number < unlockables.Count; number++)
        {
            var unlockable = unlockables[number];
            if (unlockable.prefabObject == null) continue;
            var teleporter = unlockable.prefabObject.GetComponentInChildren<ShipTeleporter>();
            if (teleporter == null) continue;
            unlockable.hasBeenUnlockedByPlayer = true;
            unlockable.inStorage = false;
            if (!__instance.IsServer) continue;
            if (!__instance.SpawnedShipUnlockables.TryGetValue(number, out var spawned) || spawned == null)
            {
                __instance.SpawnedShipUnlockables.Remove(number);
                SpawnUnlockable.Invoke(__instance, new object[] { number, true });
                spawned = __instance.SpawnedShipUnlockables[number];
            }
            if (teleporter.isInverseTeleporter && unlockable.hasBeenMoved)
            {
                var placeable = spawned.GetComponentInChildren<PlaceableShipObject>();
                ShipBuildModeManager.Instance.ResetShipObjectToDefaultPosition(placeable);
                placeable.parentObject.MoveToOffset();
            }
        }
    }
}

[HarmonyPatch(typeof(ShipTeleporter), nameof(ShipTeleporter.TeleportPlayerOutWithInverseTeleporter))]
internal static class InverseTeleporterInventoryPatch
{
    /// <summary>
    /// The DropAllHeldItems call becomes a static call whose first parameter takes the receiver, so
    /// the arguments already on the stack line up.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.MethodReplacer(instructions,
            AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DropAllHeldItems)),
            AccessTools.Method(typeof(InverseTeleporterInventoryPatch), nameof(HandleInventory)));

    private static void HandleInventory(
        PlayerControllerB player, bool itemsFall, bool disconnecting, bool setInShip,
        bool setInElevator, Vector3 playerPosition, Vector3 heldPosition,
        Vector3 heldRotation, Vector3 cameraPosition, Vector3 cameraRotation)
    {
        // With the mode on, items are not dropped; SetAllItemsInElevator(false, false) runs
        // instead, and the player keeps holding them.
        if (GameRuntime.Instance?.ModeEnabled == true)
            player.SetAllItemsInElevator(false, false);
        else
            player.DropAllHeldItems(itemsFall, disconnecting, setInShip, setInElevator,
                playerPosition, heldPosition, heldRotation, cameraPosition, cameraRotation);
    }
}

[HarmonyPatch]
internal static class ReturnTeleporterInventoryPatch
{
    /// <summary>
    /// beamUpPlayer is a coroutine, so the patch targets the MoveNext of its generated enumerator.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ShipTeleporter), "beamUpPlayer"));

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var dropAllHeldItems = AccessTools.Method(
            typeof(PlayerControllerB), nameof(PlayerControllerB.DropAllHeldItemsAndSync));
        var teleportPlayer = AccessTools.Method(
            typeof(PlayerControllerB), nameof(PlayerControllerB.TeleportPlayer));
        // Two replacements are chained: the drop call becomes DropUnlessUpgraded, and the teleport
        // call becomes TeleportWithInventory.
        return Transpilers.MethodReplacer(
            Transpilers.MethodReplacer(
                instructions,
                dropAllHeldItems,
                AccessTools.Method(typeof(ReturnTeleporterInventoryPatch), nameof(DropUnlessUpgraded))),
            teleportPlayer,
            AccessTools.Method(typeof(ReturnTeleporterInventoryPatch), nameof(TeleportWithInventory)));
    }

    /// <summary>
    /// True only when a runtime exists, the mode is on, and View is non-null with
    /// TeleporterRetention set.
    /// </summary>
    private static bool KeepsInventory =>
        GameRuntime.Instance is { ModeEnabled: true, View: { TeleporterRetention: true } };

    private static void DropUnlessUpgraded(
        PlayerControllerB player, Vector3 position, Vector3 heldPosition, Vector3 heldRotation,
        Vector3 cameraPosition, Vector3 cameraRotation)
    {
        if (!KeepsInventory)
            player.DropAllHeldItemsAndSync(position, heldPosition, heldRotation, cameraPosition, cameraRotation);
    }

    private static void TeleportWithInventory(
        PlayerControllerB player, Vector3 position, bool withRotation, float rotation,
        bool allowInteractTrigger, bool enableController)
    {
        player.TeleportPlayer(position, withRotation, rotation, allowInteractTrigger, enableController);
        // The teleport always happens. Kept items are then flagged as in the elevator and ship.
        if (KeepsInventory) player.SetAllItemsInElevator(true, true);
    }
}

[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.StartHost))]
internal static class SoloPracticeSavePatch
{
    private static void Prefix(GameNetworkManager __instance)
    {
        // Each practice host start gets a new save file under the config folder, named by a
        // 32-hex-digit GUID plus ".es3". Practice therefore never reuses the save name the game
        // had chosen. CreateDirectory does nothing if the folder already exists.
        if (GameRuntime.Instance?.PracticeEnabled != true) return;
        var saveDirectory = System.IO.Path.Combine(Paths.ConfigPath, "DemonCompany", "practice-saves");
        Directory.CreateDirectory(saveDirectory);
        __instance.currentSaveFileName = System.IO.Path.Combine(
            saveDirectory, Guid.NewGuid().ToString("N") + ".es3");
    }
}

[HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
internal static class TerminalCommandsPatch
{
    /// <summary>
    /// Created nodes are kept so the oldest can be destroyed. The list is capped at 32, so each
    /// ScriptableObject is released eventually.
    /// </summary>
    private static readonly List<TerminalNode> Nodes = new();
    private static bool Prefix(Terminal __instance, ref TerminalNode __result)
    {
        var runtime = GameRuntime.Instance;
        if (runtime?.ModeEnabled != true) return true;
        string all = __instance.screenText.text;
        // The command is the last textAdded characters of the screen, trimmed. For example, a
        // screen ending in "dvd status" with textAdded 10 gives "dvd status". Math.Max keeps the
        // start index at 0 when textAdded exceeds the text length.
        string command = all.Substring(Math.Max(0, all.Length - __instance.textAdded)).Trim();
        // Only "dvd" alone or followed by a space is intercepted, ignoring case; "dvdx" goes to
        // the game's parser.
        if (!command.Equals("dvd", StringComparison.OrdinalIgnoreCase) &&
            !command.StartsWith("dvd ", StringComparison.OrdinalIgnoreCase)) return true;
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = runtime.TerminalCommand(command); node.clearPreviousText = true; node.maxCharactersToType = 80;
        Nodes.Add(node);
        // Adding a 33rd node destroys the oldest one, which leaves 32.
        if (Nodes.Count > 32) { UnityEngine.Object.Destroy(Nodes[0]); Nodes.RemoveAt(0); }
        __result = node; return false;
    }
}

[HarmonyPatch(typeof(ShipBuildModeManager), "PlayerMeetsConditionsToBuild")]
internal static class CabinBuildPatch
{
    private static bool Prefix(ref bool __result)
    {
        if (GameRuntime.Instance?.ModeEnabled != true) return true;
        // Building in the ship is refused while the mode is enabled.
        __result = false; return false;
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
internal static class StartRoundPatch
{
    private static bool Prefix(StartOfRound __instance)
    {
        var runtime = GameRuntime.Instance;
        if (runtime?.ModeEnabled != true) return true;
        // Launch is refused unless the runtime allows it and is not faulted. Otherwise the round
        // is configured and generation prepared before the native StartGame runs.
        if (!runtime.AllowNativeLaunch || runtime.Faulted) return false;
        runtime.ConfigureNativeRound(__instance);
        runtime.Generation.BeforeLanding();
        return true;
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGameServerRpc))]
internal static class NativeLeverPatch
{
    private static bool Prefix()
    {
        var runtime = GameRuntime.Instance;
        if (runtime?.ModeEnabled != true || runtime.AllowNativeLaunch) return true;
        // Only the host tells clients to cancel the lever start. If no lever is found, the cancel
        // is skipped, but the RPC is still blocked.
        if (runtime.IsHost) UnityEngine.Object.FindObjectOfType<StartMatchLever>()?.CancelStartGameClientRpc();
        return false;
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc))]
internal static class MoonAuthorityPatch
{
    private static bool Prefix(int levelID)
    {
        var runtime = GameRuntime.Instance;
        if (runtime?.ModeEnabled == true)
            return runtime.IsHost && runtime.View?.Phase == MatchPhase.Loading && runtime.View.Moon == levelID;
        return true;
    }
}

[HarmonyPatch(typeof(StartOfRound), "openingDoorsSequence")]
internal static class GenerationBarrierPatch
{
    /// <summary>
    /// The door sequence is wrapped rather than replaced. The original iterator body does not begin
    /// until its first MoveNext, so nothing in it runs before the wait ends.
    /// </summary>
    private static void Postfix(ref System.Collections.IEnumerator __result)
    {
        if (GameRuntime.Instance?.ModeEnabled == true) __result = WaitForVerifiedGeneration(__result);
    }

    private static System.Collections.IEnumerator WaitForVerifiedGeneration(System.Collections.IEnumerator original)
    {
        // WaitUntil re-checks each frame. While generation is unverified or the runtime is
        // faulted, the doors never open.
        yield return new WaitUntil(() => GameRuntime.Instance?.View?.GenerationVerified == true && GameRuntime.Instance.Faulted == false);
        while (original.MoveNext()) yield return original.Current;
    }
}

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc))]
internal static class ScrapValuesPatch
{
    private static void Postfix(RoundManager __instance)
    {
        // Only the server tells Generation that scrap values were synchronized.
        if (__instance.IsServer && GameRuntime.Instance?.ModeEnabled == true)
            GameRuntime.Instance.Generation.ScrapValuesSynchronized();
    }
}

[HarmonyPatch]
internal static class EnemyNetworkSpawnPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(NetworkObject), nameof(NetworkObject.Spawn), new[] { typeof(bool) });
        yield return AccessTools.Method(typeof(NetworkObject), nameof(NetworkObject.SpawnWithOwnership), new[] { typeof(ulong), typeof(bool) });
    }
    /// <summary>
    /// The Prefix acts only on the host, with the mode on, for objects with an EnemyAI child. A
    /// faulted runtime, or a mirror spawn outside SpawnScope, destroys the object and skips the
    /// spawn.
    /// </summary>
    private static bool Prefix(NetworkObject __instance)
    {
        var runtime = GameRuntime.Instance;
        if (runtime?.ModeEnabled != true || !runtime.IsHost || __instance.GetComponentInChildren<EnemyAI>() == null) return true;
        if (runtime.Faulted || (runtime.IsMirror && SpawnScope.Current == null)) { UnityEngine.Object.Destroy(__instance.gameObject); return false; }
        return !runtime.Faulted;
    }
    /// <summary>
    /// Every enemy object spawned on the host is passed to Spawns.Register. Register ignores
    /// objects already tagged, so a spawn tagged inside SpawnService.Apply is not tagged twice.
    /// </summary>
    private static void Postfix(NetworkObject __instance)
    {
        if (GameRuntime.Instance?.ModeEnabled == true && GameRuntime.Instance.IsHost && __instance != null && __instance.IsSpawned)
            GameRuntime.Instance.Spawns.Register(__instance);
    }
}

[HarmonyPatch]
internal static class MirrorSchedulersPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "SpawnEnemiesOutside", "SpawnDaytimeEnemiesOutside", "SpawnWeedEnemies", "SpawnEnemyFromVent", "SpawnEnemyGameObject" })
            yield return AccessTools.Method(typeof(RoundManager), name);
    }
    private static bool Prefix()
    {
        // On a mirror, RoundManager's spawn schedulers run only inside SpawnScope, which
        // SpawnService.Apply enters before calling SpawnEnemyGameObject.
        return GameRuntime.Instance?.IsMirror != true || SpawnScope.Current != null;
    }
}

[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SubtractFromPowerLevel))]
internal static class DemonPowerPatch
{
    private static bool Prefix(EnemyAI __instance)
    {
        if (GameRuntime.Instance?.ModeEnabled != true) return true;
        // Demon-origin enemies never subtract from the round's power level; untagged and natural
        // enemies do.
        var tag = __instance.GetComponent<EnemyTag>(); return tag == null || tag.Event.Origin != SpawnOrigin.Demon;
    }
}

[HarmonyPatch]
internal static class DemonStartupRandomPatch
{
    private sealed class Snapshot
    {
        public UnityEngine.Random.State Random;
        public int Count;
    }
    /// <summary>
    /// The patch targets each EnemyAI subclass's own declared Start that has IL; inherited Start
    /// methods are not listed separately.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        return typeof(EnemyAI).Assembly.GetTypes()
            .Where(type => typeof(EnemyAI).IsAssignableFrom(type))
            .Select(type => type.GetMethod("Start", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
            .Where(method => method?.GetMethodBody() != null).Cast<System.Reflection.MethodBase>();
    }
    private static void Prefix(EnemyAI __instance, out Snapshot __state)
    {
        // The snapshot is taken only for demon-origin enemies while a RoundManager exists. The
        // Finalizer then restores Unity's random state and the enemy count, even if Start throws.
        // A demon's startup therefore does not change either shared value; for other enemies
        // __state is null and nothing is restored.
        __state = __instance.GetComponent<EnemyTag>()?.Event.Origin == SpawnOrigin.Demon && RoundManager.Instance != null
            ? new Snapshot { Random = UnityEngine.Random.state, Count = RoundManager.Instance.numberOfEnemiesInScene } : null;
    }
    private static Exception Finalizer(Exception __exception, Snapshot __state)
    {
        if (__state != null) { UnityEngine.Random.state = __state.Random; RoundManager.Instance.numberOfEnemiesInScene = __state.Count; }
        return __exception;
    }
}
