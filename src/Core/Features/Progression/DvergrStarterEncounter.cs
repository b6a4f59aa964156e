/*
 * Finds and builds a one-time starter camp for one character near the world's start location: a
 * small wooden shelter, a fire pit and a starter dvergr, optionally with a ship wreck on the water
 * side. Tick is called repeatedly. It steps the FindSite coroutine, limits the rest to once a
 * second, and on the server loads terrain and places the pieces. Progress lives only in world
 * global keys (chosen position, one key per placed slot, a built key), so a reloaded world resumes
 * from them, and clients learn the site by parsing the position key. FindSite proposes a candidate
 * through _candidatePending and waits until SpawnEncounter builds it or rejects it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Core.Features.Progression
{
    internal sealed class DvergrStarterEncounter
    {
        /// <summary>
        /// Invariant culture so position keys written on one machine parse identically on another.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Same ZDO key as DvergrStarterCharacterState.StarterKey, which reads the flag set here.
        /// </summary>
        private const string StarterKey = "hex_starter_dvergr";
        private readonly long _characterId;
        private ZoneSystem _world;
        /// <summary>
        /// Site-search coroutine, advanced once per Tick, and null when no search is running.
        /// </summary>
        private IEnumerator _search;
        private Vector3 _position;
        /// <summary>
        /// Horizontal unit vector in one of eight 45° directions. Positive local z offsets of the
        /// layout point along it.
        /// </summary>
        private Vector3 _inland;
        private bool _hasPosition;
        /// <summary>
        /// True while FindSite is suspended waiting for SpawnEncounter to build or reject the
        /// current candidate.
        /// </summary>
        private bool _candidatePending;
        private bool _hasWreck;
        private bool _searched;
        private bool _spawnFailed;
        /// <summary>
        /// Global key holding the chosen site. Its final character is the wreck flag.
        /// </summary>
        private string _positionKey;
        /// <summary>
        /// Earliest Time.time at which the throttled part of Tick may run again.
        /// </summary>
        private float _nextTick;
        private string PositionPrefix => DvergrStarterCharacterState.WorldPrefix(_characterId) + "pos_";
        private string CompleteKey => DvergrStarterCharacterState.WorldPrefix(_characterId) + "built";
        private string SlotPrefix => DvergrStarterCharacterState.WorldPrefix(_characterId) + "slot_";
        private readonly List<ZoneSystem.LocationInstance> _nearbyLocations = new List<ZoneSystem.LocationInstance>();
        /// <summary>
        /// Cache of prefab hash to obstacle bits: 1 means a building piece, 2 means tree, log, rock
        /// or destructible.
        /// </summary>
        private readonly Dictionary<int, int> _obstaclePrefabKinds = new Dictionary<int, int>();
        /// <summary>
        /// Counts per rejection reason, reported only when the whole search fails.
        /// </summary>
        private readonly Dictionary<string, int> _searchCounts = new Dictionary<string, int>();
        /// <summary>
        /// Horizontal keys of candidates rejected after loading, so the search skips them.
        /// </summary>
        private readonly HashSet<string> _rejected = new HashSet<string>();

        internal DvergrStarterEncounter(long characterId) { _characterId = characterId; }
        /// <summary>
        /// Done once placement failed, the camp was built, the character finished, or a search
        /// ended without a position.
        /// </summary>
        internal bool IsFinished => _spawnFailed || (_world
            && (_world.GetGlobalKey(CompleteKey) || _world.GetGlobalKey(DvergrStarterCharacterState.DoneKey(_characterId))
                || (_searched && _search == null && !_hasPosition)));

        internal void Tick()
        {
            ZoneSystem zone = ZoneSystem.instance;
            // A different ZoneSystem instance means another world session, so all cached search
            // and placement state is dropped.
            if (_world != zone)
            {
                _world = zone;
                _search = null;
                _searched = false;
                _spawnFailed = false;
                _hasPosition = false;
                _candidatePending = false;
                _positionKey = null;
                _rejected.Clear();
                _nearbyLocations.Clear();
                _obstaclePrefabKinds.Clear();
                _searchCounts.Clear();
                _nextTick = 0f;
            }
            if (!zone || !ZNet.instance || !ZNetScene.instance || !Game.instance
                || WorldGenerator.instance == null)
            {
                return;
            }
            // Once the character's done key exists, no search or placement continues.
            if (zone.GetGlobalKey(DvergrStarterCharacterState.DoneKey(_characterId)))
            {
                _search = null;
                return;
            }
            // The coroutine advances on every Tick before the one-second throttle, so the search
            // proceeds in batches as fast as Tick is called.
            if (_search != null && !_search.MoveNext())
            {
                _search = null;
            }
            if (Time.time < _nextTick)
            {
                return;
            }
            _nextTick = Time.time + 1f;
            // Runs on clients too, so they pick up the site the server stored in a global key.
            ReadPosition();
            // Only the server searches and builds, and only after locations exist.
            if (!ZNet.instance.IsServer() || !zone.LocationsGenerated)
            {
                return;
            }
            if (!_hasPosition && !_searched)
            {
                _searched = true;
                _search = FindSite();
            }
            if (!_hasPosition || _spawnFailed || zone.GetGlobalKey(CompleteKey))
            {
                return;
            }
            if (!DvergrStarterWorldAccess.IsAvailable)
            {
                Fail("Required ZoneSystem methods are unavailable in this game version.");
                return;
            }
            // TerrainReady stays false until every needed zone is loaded, so spawning is simply
            // retried on a later Tick.
            try { if (TerrainReady()) SpawnEncounter(); }
            catch (Exception exception)
            {
                Fail("Terrain preparation or placement failed. " + exception.GetBaseException());
            }
        }

        private IEnumerator FindSite()
        {
            // Without a start location the search is unmarked, so the next Tick tries again.
            if (!_world.FindClosestLocation(Game.instance.m_StartLocation, Vector3.zero, out ZoneSystem.LocationInstance start)) { _searched = false; yield break; }
            Vector3 origin = start.m_position;
            WorldGenerator generator = WorldGenerator.instance;
            int samples = 0;
            _searchCounts.Clear();
            RefreshNearbyLocations(origin);
            HexLog.LogInfo($"[Starter Encounter] Searching Meadows camp sites within 200m of initial spawn {origin}.");
            // Rings from 60 to 200 m in 5 m steps, with points about 5 m apart. For example,
            // radius 60 gives ceil(376.99 / 5) = 76 samples.
            for (float radius = 60f; radius <= 200f; radius += 5f)
            {
                int count = Mathf.CeilToInt((2f * Mathf.PI * radius) / 5f);
                for (int i = 0; i < count; i++)
                {
                    // Yields every 128 samples to spread the terrain sampling over several ticks.
                    if (++samples % 128 == 0) yield return null;
                    float angle = i * 2f * Mathf.PI / count;
                    Vector3 point = origin + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    point.y = generator.GetHeight(point);
                    if (generator.GetBiome(point) != Heightmap.Biome.Meadows) { CountRejection("NotMeadows"); continue; }
                    if (point.y < _world.m_waterLevel + 0.8f) { CountRejection("WetCamp"); continue; }
                    // Attempts 0–7 try the eight directions with a wreck, and attempts 8–15 try
                    // the same directions without one.
                    for (int attempt = 0; attempt < 16; attempt++)
                    {
                        int direction = attempt % 8;
                        float yaw = direction * Mathf.PI / 4f;
                        Vector3 inland = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
                        // The camp origin sits 14 m opposite the inland direction, so the shelter
                        // at z offsets 12–16 lands near the sampled point.
                        Vector3 position = point - inland * 14f;
                        position.y = generator.GetHeight(position);
                        if (_rejected.Contains(PointKey(position))) continue;
                        _hasWreck = attempt < 8;
                        // A wreck needs the sampled point at most 7 m above water and ground 20 m
                        // further out at least 0.5 m under water.
                        if (_hasWreck && (point.y > _world.m_waterLevel + 7f || generator.GetHeight(position - inland * 20f) >= _world.m_waterLevel - 0.5f)) continue;
                        // This first pass uses only generated heights and biomes, because the area
                        // need not be loaded yet.
                        if (!SuitableFootprint(point - inland * 14f, inland, loaded: false, out string rejection)) { CountRejection(rejection); continue; }
                        if (!NetworkFootprintClear(point - inland * 14f, inland, out rejection)) { CountRejection("KnownNetworkObstacle"); continue; }
                        _position = position;
                        _inland = inland;
                        _hasPosition = true;
                        // Five underscore-separated parts: round-trip x, y and z, the direction
                        // index, and the wreck flag, in the order ReadPosition parses them.
                        string suffix = string.Join("_", new[]
                        {
                            position.x.ToString("R", Invariant), position.y.ToString("R", Invariant),
                            position.z.ToString("R", Invariant), direction.ToString(Invariant),
                            _hasWreck ? "1" : "0"
                        });
                        _positionKey = PositionPrefix + suffix;
                        _candidatePending = true;
                        HexLog.LogInfo($"[Starter Encounter] Checking character {_characterId} camp at {point}, Wreck={_hasWreck}, {radius:0}m from initial spawn. Marker will appear after placement succeeds.");
                        // Stays suspended until SpawnEncounter builds the camp or rejects it, or
                        // until placement fails.
                        do
                        {
                            yield return null;
                        } while (_candidatePending && !_spawnFailed);
                        // After a rejection _hasPosition is false, so the loop tries the next
                        // attempt. After a build it stays true and the search ends.
                        if (_spawnFailed || _hasPosition) yield break;
                    }
                }
            }
            // Reached only when every ring and direction was exhausted.
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> pair in _searchCounts) parts.Add(pair.Key + "=" + pair.Value);
            HexLog.LogWarning($"[Starter Encounter] No suitable Meadows camp within 200m of initial spawn. Samples={samples}, Rejections: {string.Join(", ", parts)}. No distant fallback or encounter was created.");
        }

        private void CountRejection(string reason)
        {
            // A missing reason leaves count at 0, so the first occurrence stores 1.
            _searchCounts.TryGetValue(reason, out int count);
            _searchCounts[reason] = count + 1;
        }

        private void RefreshNearbyLocations(Vector3 origin)
        {
            _nearbyLocations.Clear();
            foreach (ZoneSystem.LocationInstance location in _world.GetLocationList())
            {
                if (location.m_location == null) continue;
                // Footprint is the larger of the exterior and interior radius plus a 4 m margin.
                float radius = Mathf.Max(location.m_location.m_exteriorRadius, location.m_location.m_interiorRadius) + 4f;
                // Keeps locations within 250 m plus their radius, wide enough for the 200 m search
                // and the layout around each site.
                if (HorizontalDistance(location.m_position, origin) > 250f + radius) continue;
                _nearbyLocations.Add(location);
            }
        }

        private bool NearLocation(Vector3 point, float clearance = 0f)
        {
            foreach (ZoneSystem.LocationInstance location in _nearbyLocations)
            {
                float radius = Mathf.Max(location.m_location.m_exteriorRadius, location.m_location.m_interiorRadius) + 4f + clearance;
                if (HorizontalDistance(location.m_position, point) < radius) return true;
            }
            return false;
        }

        /// <summary>
        /// With loaded false, only generated terrain is checked. With loaded true, actual ground
        /// heights are used and physics probes run as well.
        /// </summary>
        private bool SuitableFootprint(Vector3 point, Vector3 inland, bool loaded, out string reason)
        {
            // Local frame: x to the right, z along inland.
            Vector3 right = Vector3.Cross(Vector3.up, inland);
            Func<float, float, Vector3> position = (x, z) => point + inland * z + right * x;
            Func<float, float, float> sample = (x, z) => loaded ? _world.GetGroundHeight(position(x, z)) : WorldGenerator.instance.GetHeight(position(x, z));
            if (!DvergrStarterTerrainRules.Evaluate(sample,
                (x, z) => WorldGenerator.instance.GetBiome(position(x, z)) == Heightmap.Biome.Meadows,
                (x, z) => NearLocation(position(x, z)),
                _world.m_waterLevel, out reason, _hasWreck)) return false;
            if (!loaded) return true;
            // Physics probes run along the layout centre: z from -4 (wreck) or 10 up to 18 in 2 m
            // steps. The half-width is 4 up to z 8, 2 for z 12–16, and 0 elsewhere, so z 10 and 18
            // probe only x = 0.
            for (float z = _hasWreck ? -4f : 10f; z <= 18f; z += 2f)
            {
                float halfWidth = z <= 8f ? 4f : z >= 12f && z <= 16f ? 2f : 0f;
                for (float x = -halfWidth; x <= halfWidth; x += 2f)
                {
                    Vector3 probe = position(x, z);
                    probe.y = sample(x, z) + 1.5f;
                    foreach (Collider collider in Physics.OverlapSphere(probe, 1.2f,
                        LayerMask.GetMask(new[] { "Default", "static_solid", "piece" }), QueryTriggerInteraction.Ignore))
                    {
                        // Terrain and creatures do not count as obstacles.
                        if (collider.GetComponentInParent<Heightmap>() || collider.GetComponentInParent<Character>()) continue;
                        reason = $"LoadedObstacle: Object={collider.transform.root.name}, Collider={collider.name}, Layer={LayerMask.LayerToName(collider.gameObject.layer)}, Sample={probe}";
                        return false;
                    }
                }
            }
            return true;
        }

        private void ReadPosition()
        {
            // While the server waits on a candidate, its in-memory site is authoritative and may
            // not be in a global key yet.
            if (_candidatePending && ZNet.instance.IsServer()) return;
            foreach (string key in _world.GetGlobalKeys())
            {
                if (!key.StartsWith(PositionPrefix, StringComparison.Ordinal)) continue;
                string[] parts = key.Substring(PositionPrefix.Length).Split('_');
                // The first well-formed position key wins, and malformed keys are skipped.
                if (parts.Length == 5
                    && float.TryParse(parts[0], NumberStyles.Float, Invariant, out float x)
                    && float.TryParse(parts[1], NumberStyles.Float, Invariant, out float y)
                    && float.TryParse(parts[2], NumberStyles.Float, Invariant, out float z)
                    && int.TryParse(parts[3], out int direction))
                {
                    _positionKey = key;
                    _hasWreck = parts[4] == "1";
                    _position = new Vector3(x, y, z);
                    _inland = new Vector3(Mathf.Cos(direction * Mathf.PI / 4f), 0f, Mathf.Sin(direction * Mathf.PI / 4f));
                    _hasPosition = true;
                    return;
                }
            }
            // With no valid key, no site is known, for example after RejectShore removed it.
            _hasPosition = false;
        }

        /// <summary>
        /// Uses only x and z, so rejected spots match regardless of height.
        /// </summary>
        private static string PointKey(Vector3 point) => point.x.ToString("R", Invariant) + ":" + point.z.ToString("R", Invariant);

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f; return Vector3.Distance(a, b);
        }

        private bool NetworkFootprintClear(Vector3 position, Vector3 inland, out string reason)
        {
            reason = null;
            List<ZDO> nearby = new List<ZDO>();
            // Collects network objects from the sectors around the site's zone selected by
            // SimulationDistance(1, 0, false), whether loaded or not.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(1, 0, false),
                nearby, new List<ZDO>());
            // Maps world offsets into the layout frame, so x and z below match the local offsets
            // used for placement.
            Quaternion inverse = Quaternion.Inverse(Quaternion.LookRotation(inland));
            foreach (ZDO zdo in nearby)
            {
                Vector3 local = inverse * (zdo.GetPosition() - position);
                // Rectangles covering the wreck area (only with a wreck), then the shelter and the
                // fire pit.
                bool shelter = (_hasWreck && Mathf.Abs(local.x) <= 7f && local.z >= -7f && local.z <= 11f)
                    || (Mathf.Abs(local.x) <= 5f && local.z >= 9f && local.z <= 19f)
                    || (Mathf.Abs(local.x) <= 4f && local.z >= 15f && local.z <= 21f);
                // Circle of radius 13 m (169 = 13²) around local (22, -21), the same point
                // SmoothingAreaClear checks.
                bool wreck = _hasWreck && new Vector2(local.x - 22f, local.z + 21f).sqrMagnitude < 169f;
                if (!shelter && !wreck) continue;
                int prefab = zdo.GetPrefab();
                if (!_obstaclePrefabKinds.TryGetValue(prefab, out int kind))
                {
                    GameObject source = ZNetScene.instance.GetPrefab(prefab);
                    if (!source) continue;
                    kind = source.GetComponent<Piece>() ? 1 : 0;
                    if (source.GetComponent<TreeBase>() || source.GetComponent<TreeLog>()
                        || source.GetComponent<MineRock>() || source.GetComponent<MineRock5>()
                        || source.GetComponent<Destructible>()) kind |= 2;
                    _obstaclePrefabKinds[prefab] = kind;
                }
                // Building pieces block anywhere in either area. Trees, rocks and destructibles
                // block only in the shelter rectangles.
                if ((kind & 1) != 0 || (shelter && (kind & 2) != 0))
                {
                    GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                    reason = $"NetworkObstacle: Prefab={prefabObject.name}, Position={zdo.GetPosition()}, ZDO={zdo.m_uid}";
                    return false;
                }
            }
            return true;
        }

        private bool TerrainReady()
        {
            Quaternion rotation = Quaternion.LookRotation(_inland);
            HashSet<Vector2s> zones = new HashSet<Vector2s>();
            // Grid over the layout's extent in 4 m steps. Each distinct zone is requested once per
            // call.
            for (int row = _hasWreck ? -10 : -4; row <= (_hasWreck ? 34 : 4); row += 4)
                for (int column = _hasWreck ? -34 : 8; column <= 22; column += 4)
                {
                    Vector3 sample = _position + rotation * new Vector3(row, 0f, column);
                    Vector2s zone = ZoneSystem.GetZone(sample);
                    if (!zones.Add(zone)) continue;
                    bool wasLoaded = _world.IsZoneLoaded(sample);
                    DvergrStarterWorldAccess.LoadZone(_world, zone);
                    // Stops at the first zone that was not loaded before this request. Later zones
                    // are requested on later ticks, and true is returned only when all were
                    // already loaded.
                    if (!wasLoaded) return false;
                }
            return true;
        }

        private bool SmoothingAreaClear(out string reason)
        {
            reason = null;
            // Checks a 6 × 6 grid, 4 m apart, around local (22, -21). A spot is protected if it is
            // within 2 m extra of a location or has a building piece within 2 m.
            Vector3 corner = _position + Quaternion.LookRotation(_inland) * new Vector3(22f, 0f, -21f);
            for (int row = -10; row <= 10; row += 4)
                for (int column = -10; column <= 10; column += 4)
                {
                    Vector3 sample = corner + new Vector3(row, 0f, column);
                    sample.y = _world.GetGroundHeight(sample) + 1f;
                    if (!NearLocation(sample, 2f) && !Physics.CheckSphere(sample, 2f,
                        LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore)) continue;
                    reason = $"ProtectedSmoothingArea: Position={sample}";
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Rejects the candidate and lets FindSite continue. _searched stays true only while the
        /// coroutine is alive, so a fresh search starts otherwise, and it skips the rejected spot.
        /// </summary>
        private void RejectShore(string reason)
        {
            HexLog.LogInfo($"[Starter Encounter] Shore at {_position} rejected: {reason}; searching for another nearby camp.");
            _rejected.Add(PointKey(_position));
            if (_world.GetGlobalKey(_positionKey)) _world.RemoveGlobalKey(_positionKey);
            _candidatePending = false;
            _hasPosition = false;
            _positionKey = null;
            _searched = _search != null;
        }

        private bool PreparedSiteClear(out string reason)
        {
            // Checks loaded terrain first, then the wreck smoothing area, then known network
            // objects.
            if (!SuitableFootprint(_position, _inland, loaded: true, out reason)) return false;
            if (_hasWreck && !SmoothingAreaClear(out reason)) return false;
            return NetworkFootprintClear(_position, _inland, out reason);
        }

        private void SpawnEncounter()
        {
            // wreck_started without wreck means an earlier spawn stopped partway, so placement
            // fails instead of repeating it.
            if (_hasWreck && _world.GetGlobalKey(SlotPrefix + "wreck_started")
                && !_world.GetGlobalKey(SlotPrefix + "wreck"))
            {
                Fail("An earlier wreck placement was interrupted. Automatic retry stopped to avoid duplicating partially created wreck pieces.");
                return;
            }
            ZoneSystem.ZoneLocation wreckLocation = _hasWreck
                ? DvergrStarterWorldAccess.GetWreckLocation(_world) : null;
            string[] required = { "wood_pole2", "wood_roof_45", "fire_pit", "Dverger" };
            if (_hasWreck && wreckLocation == null)
            {
                Fail("ShipWreck01 location is unavailable.");
                return;
            }
            foreach (string name in required)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (!prefab || !prefab.GetComponent<ZNetView>())
                {
                    Fail("Required network prefab unavailable: " + name + ".");
                    return;
                }
            }
            // Validation runs only before site_prepared is set. A resumed build skips it so its
            // own pieces do not reject the site.
            if (!_world.GetGlobalKey(SlotPrefix + "site_prepared"))
            {
                RefreshNearbyLocations(_position);
                if (!PreparedSiteClear(out string rejection))
                {
                    if (!_hasWreck)
                    {
                        RejectShore(rejection);
                        return;
                    }
                    _hasWreck = false;
                    string withWreckKey = _positionKey;
                    // Rewrites the trailing wreck flag from "1" to "0", so a key ending "_3_1"
                    // becomes "_3_0".
                    _positionKey = _positionKey.Substring(0, _positionKey.Length - 1) + "0";
                    if (_world.GetGlobalKey(withWreckKey)) _world.RemoveGlobalKey(withWreckKey);
                    HexLog.LogInfo($"[Starter Encounter] Omitting optional wreck for character {_characterId}: {rejection}.");
                    if (!PreparedSiteClear(out rejection)) { RejectShore(rejection); return; }
                }
            }
            try
            {
                // The position key is stored before anything spawns, so clients and resumed
                // sessions find the same site.
                if (!_world.GetGlobalKey(_positionKey)) _world.SetGlobalKey(_positionKey);
                _world.SetGlobalKey(SlotPrefix + "site_prepared");
                _position.y = _world.GetGroundHeight(_position);
                Quaternion rotation = Quaternion.LookRotation(_inland);
                if (_hasWreck && !_world.GetGlobalKey(SlotPrefix + "wreck"))
                {
                    // The random state is restored after the wreck spawns, so the wreck does not
                    // change the global random sequence.
                    UnityEngine.Random.State random = UnityEngine.Random.state;
                    // Set before spawning, so an interrupted wreck is detected on the next
                    // attempt.
                    _world.SetGlobalKey(SlotPrefix + "wreck_started");
                    try
                    {
                        DvergrStarterWorldAccess.SpawnWreck(_world, wreckLocation, _position, rotation);
                        _world.SetGlobalKey(SlotPrefix + "wreck");
                    }
                    finally { UnityEngine.Random.state = random; }
                }
                // Offsets are in metres: x to the right, y up, z inland. Shelter y values are
                // relative to ShelterBaseHeight, so foundations sit 1 m below it and poles 1 m
                // above.
                SpawnPiece("foundation0", "wood_pole2", new Vector3(-2f, -1f, 12f), rotation);
                SpawnPiece("foundation1", "wood_pole2", new Vector3(2f, -1f, 12f), rotation);
                SpawnPiece("foundation2", "wood_pole2", new Vector3(-2f, -1f, 16f), rotation);
                SpawnPiece("foundation3", "wood_pole2", new Vector3(2f, -1f, 16f), rotation);
                SpawnPiece("pole0", "wood_pole2", new Vector3(-2f, 1f, 12f), rotation);
                SpawnPiece("pole1", "wood_pole2", new Vector3(2f, 1f, 12f), rotation);
                SpawnPiece("pole2", "wood_pole2", new Vector3(-2f, 1f, 16f), rotation);
                SpawnPiece("pole3", "wood_pole2", new Vector3(2f, 1f, 16f), rotation);
                SpawnPiece("roof0", "wood_roof_45", new Vector3(-1f, 3f, 15f), rotation);
                SpawnPiece("roof1", "wood_roof_45", new Vector3(1f, 3f, 15f), rotation);
                // The back pair of roof pieces is turned 180° so the two slopes face each other.
                SpawnPiece("roof2", "wood_roof_45", new Vector3(-1f, 3f, 13f), rotation * Quaternion.Euler(0f, 180f, 0f));
                SpawnPiece("roof3", "wood_roof_45", new Vector3(1f, 3f, 13f), rotation * Quaternion.Euler(0f, 180f, 0f));
                SpawnPiece("fire", "fire_pit", new Vector3(0f, 0f, 18f), rotation);
                SpawnPiece("dvergr", "Dverger", new Vector3(0f, 0.3f, 11f), rotation);
                // The built key makes later Ticks skip placement and makes IsFinished true.
                _world.SetGlobalKey(CompleteKey);
                _candidatePending = false;
                HexLog.LogInfo($"[Starter Encounter] Created for character {_characterId} at {_position + _inland * 14f}, Wreck={_hasWreck}.");
            }
            catch (Exception exception)
            {
                // Each placed slot keeps its key, so a retry would skip it, but Fail stops this
                // instance until the world changes.
                Fail("Placement interrupted; completed slots are retained. " + exception);
            }
        }

        private void SpawnPiece(string slot, string prefabName, Vector3 offset, Quaternion rotation)
        {
            string key = SlotPrefix + slot;
            // An already placed slot is skipped, so repeated calls do not duplicate pieces.
            if (_world.GetGlobalKey(key)) return;
            Vector3 position = _position + Quaternion.LookRotation(_inland) * offset;
            bool shelter = slot.StartsWith("foundation", StringComparison.Ordinal)
                || slot.StartsWith("pole", StringComparison.Ordinal)
                || slot.StartsWith("roof", StringComparison.Ordinal);
            // Shelter pieces share one base height so the frame stays level. Other pieces follow
            // the ground at their own spot.
            position.y = shelter ? ShelterBaseHeight() + offset.y : _world.GetGroundHeight(position) + offset.y;
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), position, rotation);
            ZNetView znv = go.GetComponent<ZNetView>();
            // An invalid view destroys the object and throws, and SpawnEncounter turns that into
            // Fail.
            if (!znv || !znv.IsValid()) { UnityEngine.Object.Destroy(go); throw new InvalidOperationException("Invalid network view for " + prefabName + "."); }
            znv.GetZDO().Persistent = true;
            // The dvergr gets the starter flag and this character's id, which
            // DvergrStarterCharacterState reads for hire rules.
            if (slot == "dvergr")
            {
                znv.GetZDO().Set(StarterKey, true);
                znv.GetZDO().Set("hex_starter_character", _characterId);
                DvergrPersistentOwnership.TrackStarter(znv.GetZDO());
                DvergrStarterBalanceService.Update(go.GetComponent<Character>());
                go.GetComponent<MonsterAI>().SetPatrolPoint();
            }
            _world.SetGlobalKey(key);
        }

        private float ShelterBaseHeight()
        {
            Quaternion rotation = Quaternion.LookRotation(_inland);
            // Uses the highest ground under the four posts at x ±2, z 12 and 16, lowered by 0.1 m.
            float height = float.MinValue;
            foreach (float row in new[] { -2f, 2f })
                foreach (float column in new[] { 12f, 16f })
                    height = Mathf.Max(height, _world.GetGroundHeight(_position + rotation * new Vector3(row, 0f, column)));
            return height - 0.1f;
        }

        private void Fail(string reason)
        {
            // The failure persists for this world until Tick sees a new ZoneSystem instance.
            _spawnFailed = true;
            HexLog.LogWarning("[Starter Encounter] " + reason);
        }
    }
}
