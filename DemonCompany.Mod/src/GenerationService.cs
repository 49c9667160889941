/*
 * Captures a round's dungeon layout, indoor hazards and newly generated scrap into a checksummed
 * manifest on one side, and rebuilds that same state on the other. Tick builds the reference
 * manifest once the dungeon and scrap values are ready, pushes scrap values to clients and
 * enqueues the manifest as a Generation command. Apply checks a received manifest against local
 * geometry, dungeon type and seed, then replaces local hazards and scrap with copies built from
 * it. On a later frame, VerifyAppliedManifest measures the result and enqueues GenerationAccepted
 * if the checksums match. BeforeLanding must run before generation so that earlier objects are not
 * counted as generated scrap, and Reset clears all per-round state.
 */
using System.Globalization;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using DunGen;
using Unity.Netcode;
using UnityEngine;

namespace DemonCompany.Mod;

internal sealed class GenerationService
{
    private readonly GameRuntime _runtime;
    /// <summary>
    /// Set by ScrapValuesSynchronized and part of the Ready gate; only Reset clears it.
    /// </summary>
    private bool _valuesSynced;
    private bool _published;
    /// <summary>
    /// Checksum of the manifest that passed verification on this side; empty until then.
    /// </summary>
    private string _applied = "";
    /// <summary>
    /// Checksum of the manifest this side published in Tick.
    /// </summary>
    private string _referenceHash = "";
    /// <summary>
    /// While non-null, objects rebuilt by Apply still await measurement, and Apply only runs
    /// verification.
    /// </summary>
    private GenerationManifest? _pendingVerification;
    /// <summary>
    /// Frame on which Apply spawned the copies; verification waits until a later frame.
    /// </summary>
    private int _rebuiltAtFrame;
    /// <summary>
    /// Instance IDs of grabbables that existed before landing, so that scrap collection and
    /// verification ignore them.
    /// </summary>
    private readonly HashSet<int> _preexisting = [];
    /// <summary>
    /// Lazily filled map from network object ID to terminal code; only Reset clears it.
    /// </summary>
    private Dictionary<ulong, string>? _terminalCodes;
    /// <summary>
    /// Network object IDs whose codes ApplyTerminalCodes has already set, so each one is set at
    /// most once per round.
    /// </summary>
    private readonly HashSet<ulong> _codesApplied = [];

    public GenerationService(GameRuntime runtime) => _runtime = runtime;

    /// <summary>
    /// Prefers the verified mirror checksum and falls back to the published reference one.
    /// </summary>
    public string LastChecksum => _applied.Length == 0 ? _referenceHash : _applied;

    public void Reset()
    {
        _preexisting.Clear(); _valuesSynced = false; _published = false; _applied = ""; _referenceHash = "";
        _pendingVerification = null; _terminalCodes = null; _codesApplied.Clear();
    }

    public void BeforeLanding()
    {
        // The snapshot is replaced on each call, not merged.
        _preexisting.Clear();
        foreach (var item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>()) _preexisting.Add(item.GetInstanceID());
    }

    public void ScrapValuesSynchronized() => _valuesSynced = true;

    private bool Ready => _valuesSynced && RoundManager.Instance != null && RoundManager.Instance.dungeonFinishedGeneratingForAllPlayers;

    /// <summary>
    /// Only spawned scrap that BeforeLanding did not see is counted, and the list is rebuilt on
    /// every call.
    /// </summary>
    private List<GrabbableObject> GeneratedScrap() => [.. UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(item => item.itemProperties.isScrap && !_preexisting.Contains(item.GetInstanceID()) && item.NetworkObject.IsSpawned)];

    public void Tick()
    {
        // Runs only on team A while Loading, and stops after the first successful publish of the
        // round.
        if (_published || !Ready || _runtime.View == null || _runtime.Team != "A" || _runtime.View.Phase != MatchPhase.Loading) return;
        var round = RoundManager.Instance;
        var manifest = new GenerationManifest { Moon = _runtime.View.Moon, Seed = _runtime.View.Seed, Dungeon = round.currentDungeonType, GeometryChecksum = GeometryChecksum() };
        var serial = 0;
        manifest.Hazards = CaptureHazards();
        // Sorting by item type and then by x, y and z gives a stable order, so serial IDs follow
        // that order; in round 2 the first item becomes "r2-scrap-0".
        foreach (var item in GeneratedScrap().OrderBy(item => item.itemProperties.itemId).ThenBy(item => item.transform.position.x).ThenBy(item => item.transform.position.y).ThenBy(item => item.transform.position.z))
        {
            var identifier = "r" + _runtime.View.Round + "-scrap-" + serial++;
            // An existing tag is reused, so a second pass relabels objects instead of stacking
            // components.
            var tag = item.gameObject.GetComponent<ScrapTag>() ?? item.gameObject.AddComponent<ScrapTag>();
            tag.LogicalId = identifier;
            manifest.Scrap.Add(new ScrapEntry { Id = identifier, ItemType = item.itemProperties.itemId, Value = item.scrapValue, Position = SpawnService.ToVector(item.transform.position), Rotation = SpawnService.ToVector(item.transform.eulerAngles), Orientation = CaptureRotation(item.transform.rotation) });
        }
        manifest.Checksum = ManifestHash.Compute(manifest);
        _referenceHash = manifest.Checksum;
        // Ordinal sort by LogicalId puts "r2-scrap-10" before "r2-scrap-2", and verification uses
        // the same ordering, so both sides send value arrays in the same order.
        var ordered = GeneratedScrap().OrderBy(item => item.GetComponent<ScrapTag>().LogicalId, StringComparer.Ordinal).ToArray();
        // The two arrays are parallel: the object at index i receives the value at index i.
        round.SyncScrapValuesClientRpc(ordered.Select(item => (NetworkObjectReference)item.NetworkObject).ToArray(), ordered.Select(item => item.scrapValue).ToArray());
        _runtime.Enqueue(CommandKind.Generation, new CommandBody { Manifest = manifest }, "generation-" + _runtime.View.Round);
        _published = true;
        WriteDiagnostic("reference", manifest);
    }

    public bool Apply(GenerationManifest manifest)
    {
        // Returns false while not ready or while the rebuild waits for verification, and true only
        // once this manifest's checksum is the applied one.
        if (!Ready || _runtime.View == null) return false;
        // Repeated calls with an already verified manifest do nothing.
        if (_applied == manifest.Checksum) return true;
        // The incoming manifest serves as the expected state for the measurement.
        if (_pendingVerification != null) return VerifyAppliedManifest(manifest);
        // Recomputing the checksum catches content that changed after hashing; scrap and hazards
        // are not compared here because they are about to be replaced.
        if (manifest.Checksum != ManifestHash.Compute(manifest) || manifest.GeometryChecksum != GeometryChecksum() || RoundManager.Instance.currentDungeonType != manifest.Dungeon || StartOfRound.Instance.randomMapSeed != manifest.Seed)
        {
            _runtime.SetFault("Generation mismatch (layout / hazards / seed). No fair round can start.");
            WriteDiagnostic("mirror-mismatch", new GenerationManifest { Moon = manifest.Moon, Seed = manifest.Seed, Dungeon = RoundManager.Instance.currentDungeonType, GeometryChecksum = GeometryChecksum() });
            return false;
        }
        var registry = StartOfRound.Instance.allItemsList.itemsList;
        // All prefabs are resolved before anything is despawned, so a missing item type throws
        // while local scrap is still intact.
        var prefabs = manifest.Scrap.Select(entry => registry.FirstOrDefault(item => item.itemId == entry.ItemType && item.spawnPrefab != null)).ToList();
        if (prefabs.Any(item => item == null)) throw new InvalidOperationException("Reference scrap type is missing from the mirror registry.");
        RebuildHazards(manifest.Hazards);
        // Local generated scrap is discarded and rebuilt entry by entry, and the prefabs list
        // shares the manifest's indices.
        foreach (var item in GeneratedScrap()) item.NetworkObject.Despawn();
        for (var index = 0; index < manifest.Scrap.Count; index++)
        {
            var entry = manifest.Scrap[index];
            var scrap = UnityEngine.Object.Instantiate(prefabs[index]!.spawnPrefab, new Vector3(entry.Position.X, entry.Position.Y, entry.Position.Z), Rotation(entry.Rotation, entry.Orientation)).GetComponent<GrabbableObject>();
            scrap.scrapValue = entry.Value;
            scrap.gameObject.AddComponent<ScrapTag>().LogicalId = entry.Id;
            scrap.NetworkObject.Spawn(false);
            scrap.SetScrapValue(entry.Value);
        }
        // A non-null value switches later Apply calls into verification.
        _pendingVerification = Wire.Clone(manifest);
        _rebuiltAtFrame = Time.frameCount;
        return false;
    }

    private bool VerifyAppliedManifest(GenerationManifest expected)
    {
        // On the rebuild frame this returns false, so verification happens on the next frame at
        // the earliest.
        if (Time.frameCount <= _rebuiltAtFrame) return false;
        // Every tagged grabbable that was not present before landing counts, so extra or leftover
        // tagged objects change the total.
        var scrap = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(item => item.GetComponent<ScrapTag>() != null && !_preexisting.Contains(item.GetInstanceID())).ToArray();
        // Three expected entries against four tagged objects, or two objects sharing "r2-scrap-1",
        // both raise a fault.
        if (scrap.Length != expected.Scrap.Count || scrap.Select(item => item.GetComponent<ScrapTag>().LogicalId).Distinct().Count() != scrap.Length)
        {
            _runtime.SetFault("Mirror scrap objects are missing or duplicated.");
            return false;
        }
        // The manifest is rebuilt from live local state rather than copied, so the checksum
        // comparison covers seed, dungeon, geometry and hazards as well as scrap.
        var measured = new GenerationManifest { Moon = _runtime.View!.Moon, Seed = StartOfRound.Instance.randomMapSeed, Dungeon = RoundManager.Instance.currentDungeonType, GeometryChecksum = GeometryChecksum(), Hazards = CaptureHazards() };
        foreach (var entry in expected.Scrap)
        {
            var item = scrap.SingleOrDefault(item => item.GetComponent<ScrapTag>().LogicalId == entry.Id);
            if (item == null || !item.NetworkObject.IsSpawned)
            {
                _runtime.SetFault("Mirror scrap did not spawn: " + entry.Id);
                return false;
            }
            var position = new Vector3(entry.Position.X, entry.Position.Y, entry.Position.Z);
            // Each item is snapped to the manifest transform, and its fall fields are set to a
            // landed state at that spot before it is measured.
            item.transform.SetPositionAndRotation(position, Rotation(entry.Rotation, entry.Orientation));
            item.startFallingPosition = item.transform.localPosition;
            item.targetFloorPosition = item.transform.localPosition;
            item.fallTime = 1f;
            item.hasHitGround = true;
            item.reachedFloorTarget = true;
            measured.Scrap.Add(new ScrapEntry { Id = entry.Id, ItemType = item.itemProperties.itemId, Value = item.scrapValue, Position = SpawnService.ToVector(item.transform.position), Rotation = SpawnService.ToVector(item.transform.eulerAngles), Orientation = CaptureRotation(item.transform.rotation) });
        }
        measured.Checksum = ManifestHash.Compute(measured);
        if (measured.Checksum != expected.Checksum)
        {
            _runtime.SetFault("Measured mirror scrap checksum differs from the reference.");
            WriteDiagnostic("mirror-mismatch", measured);
            return false;
        }
        // Uses the same ordinal LogicalId order as Tick, so clients receive the values in
        // reference order.
        var ordered = scrap.OrderBy(item => item.GetComponent<ScrapTag>().LogicalId, StringComparer.Ordinal).ToArray();
        RoundManager.Instance.SyncScrapValuesClientRpc(ordered.Select(item => (NetworkObjectReference)item.NetworkObject).ToArray(), ordered.Select(item => item.scrapValue).ToArray());
        _applied = measured.Checksum;
        _pendingVerification = null;
        _runtime.Enqueue(CommandKind.GenerationAccepted, new CommandBody { Checksum = measured.Checksum }, "generation-accepted-" + _runtime.View.Round);
        WriteDiagnostic("mirror", measured);
        return true;
    }

    /// <summary>
    /// Entries are sorted before they are joined, so the hash does not depend on the order in which
    /// objects are found.
    /// </summary>
    private static string GeometryChecksum() => ManifestHash.Of(string.Join("\n", GeometryEntries()));

    private static List<string> GeometryEntries()
    {
        var round = RoundManager.Instance;
        var pieces = new List<string>();
        // Throws when no dungeon has been generated, which aborts Tick, Apply or a diagnostic
        // write.
        if (round.dungeonGenerator?.Generator.CurrentDungeon == null) throw new InvalidOperationException("Dungeon layout is not available.");
        foreach (var tile in round.dungeonGenerator.Generator.CurrentDungeon.AllTiles)
            pieces.Add("tile|" + tile.name.Replace("(Clone)", "") + "|" + Position(tile.transform.position) + "|" + Position(tile.transform.eulerAngles));
        foreach (var accessible in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
        {
            var turret = accessible.GetComponentInParent<Turret>();
            var landmine = accessible.GetComponentInParent<Landmine>();
            var networkObject = accessible.NetworkObject;
            var transform = networkObject != null ? networkObject.transform : accessible.transform;
            // Objects under turrets, landmines or spike roof traps, and objects matching a level
            // hazard type, are left out; hazards are captured separately through CaptureHazards.
            if (turret != null || landmine != null || accessible.GetComponentInParent<SpikeRoofTrap>() != null || HazardPrefabIndex(transform.gameObject) >= 0) continue;
            var kind = turret != null ? "Turret" : landmine != null ? "Landmine" : "Door";
            pieces.Add("device|" + kind + "|" + transform.gameObject.name.Replace("(Clone)", "") + "|" + Position(transform.position) + "|" + Position(transform.eulerAngles));
        }
        return pieces.OrderBy(piece => piece, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns the index in the current level's indoorMapHazards of the first entry matching the
    /// object's first IIndoorMapHazard type, or -1 if there is none.
    /// </summary>
    private static int HazardPrefabIndex(GameObject item)
    {
        var hazards = RoundManager.Instance.currentLevel.indoorMapHazards;
        var component = item.GetComponentsInChildren<MonoBehaviour>().OfType<IIndoorMapHazard>().FirstOrDefault();
        if (component == null) return -1;
        for (var index = 0; index < hazards.Length; index++) if (hazards[index].hazardType == component.GetMapHazardType()) return index;
        return -1;
    }

    /// <summary>
    /// Ordered by hazard index and then by formatted position string, so both sides list hazards in
    /// the same sequence.
    /// </summary>
    private static List<NetworkObject> HazardObjects() => UnityEngine.Object.FindObjectsOfType<NetworkObject>().Where(item => item.IsSpawned && HazardPrefabIndex(item.gameObject) >= 0).OrderBy(item => HazardPrefabIndex(item.gameObject)).ThenBy(item => Position(item.transform.position), StringComparer.Ordinal).ToList();

    /// <summary>
    /// A hazard without a terminal object gets an empty code.
    /// </summary>
    private static List<HazardEntry> CaptureHazards() => HazardObjects().Select(item => new HazardEntry { Prefab = HazardPrefabIndex(item.gameObject), Position = SpawnService.ToVector(item.transform.position), Rotation = SpawnService.ToVector(item.transform.eulerAngles), Orientation = CaptureRotation(item.transform.rotation), TerminalCode = item.GetComponentInChildren<TerminalAccessibleObject>()?.objectCode ?? "" }).ToList();

    private static void RebuildHazards(List<HazardEntry> hazards)
    {
        var round = RoundManager.Instance;
        // Throws before any despawn if an index is past the end of the level's hazard list.
        if (hazards.Any(item => item.Prefab >= round.currentLevel.indoorMapHazards.Length)) throw new InvalidDataException("Reference hazard prefab is missing from the mirror registry.");
        foreach (var item in HazardObjects()) item.Despawn();
        foreach (var entry in hazards)
        {
            var type = round.currentLevel.indoorMapHazards[entry.Prefab].hazardType;
            var spawned = UnityEngine.Object.Instantiate(type.prefabToSpawn, new Vector3(entry.Position.X, entry.Position.Y, entry.Position.Z), Rotation(entry.Rotation, entry.Orientation), round.mapPropsContainer.transform);
            spawned.GetComponent<NetworkObject>().Spawn(true);
            var accessible = spawned.GetComponentInChildren<TerminalAccessibleObject>();
            // IndexOf gives -1 for a code not in the list, and the spawned object then keeps the
            // code it already had.
            var code = Array.IndexOf(round.possibleCodesForBigDoors, entry.TerminalCode);
            if (accessible != null && code >= 0) accessible.SetCodeTo(code);
        }
    }

    /// <summary>
    /// For example, (1.23456, 0, -2) becomes "1.235,0.000,-2.000".
    /// </summary>
    private static string Position(Vector3 position) => string.Join(",", new[] { position.x, position.y, position.z }.Select(value => value.ToString("F3", CultureInfo.InvariantCulture)));

    private static Rotation4 CaptureRotation(Quaternion value) => new() { X = value.x, Y = value.y, Z = value.z, W = value.w };

    /// <summary>
    /// The stored quaternion is used when present; otherwise the Euler angles are used.
    /// </summary>
    private static Quaternion Rotation(Vec3 euler, Rotation4? value) => value == null ? Quaternion.Euler(euler.X, euler.Y, euler.Z) : new Quaternion(value.X, value.Y, value.Z, value.W);

    /// <summary>
    /// The result is cached for the round; when several objects share a network ID, the first one's
    /// code is kept.
    /// </summary>
    public Dictionary<ulong, string> TerminalCodes() => _terminalCodes ??= UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>().Where(item => item.NetworkObject?.IsSpawned == true).GroupBy(item => item.NetworkObjectId).ToDictionary(group => group.Key, group => group.First().objectCode);

    public void ApplyTerminalCodes(Dictionary<ulong, string> codes)
    {
        // Runs only on non-server peers, and does nothing when no network manager exists.
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer) return;
        foreach (var pair in codes)
        {
            // Objects already handled or not yet spawned here are skipped, so repeated calls can
            // fill in objects as they arrive.
            if (_codesApplied.Contains(pair.Key) || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(pair.Key, out var networkObject)) continue;
            var accessible = networkObject.GetComponentInChildren<TerminalAccessibleObject>();
            if (accessible == null) continue;
            var code = Array.IndexOf(RoundManager.Instance.possibleCodesForBigDoors, pair.Value);
            // Unlike RebuildHazards, an unknown code throws here.
            if (code < 0) throw new InvalidDataException("Unrecognized authoritative terminal code.");
            accessible.SetCodeTo(code);
            _codesApplied.Add(pair.Key);
        }
    }

    private void WriteDiagnostic(string label, GenerationManifest manifest)
    {
        // Writes geometry entries onto the passed manifest itself, so the caller's object is
        // modified too.
        manifest.GeometryEntries = GeometryEntries();
        // One folder per match, named by the first 16 characters of the hash of the match ID.
        var folder = Path.Combine(BepInEx.Paths.ConfigPath, "DemonCompany", "diagnostics", ManifestHash.Of(_runtime.View!.MatchId)[..16]);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, $"round-{_runtime.View?.Round}-{label}.json"), Wire.Encode(manifest));
        _runtime.Log.LogInfo($"Generation team={_runtime.View?.Team} round={_runtime.View?.Round} geometry={manifest.GeometryChecksum} manifest={manifest.Checksum} scrap={manifest.Scrap.Count} hazards={manifest.Hazards.Count}");
    }
}
