// Stand-in for Valheim's world (ZoneSystem, WorldGenerator, Heightmap biomes, EnvMan, Game): flat ground, biomes
// in rings around the origin, a StartTemple location near the origin, global keys and the day count.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512
    }
}

/// <summary>The world's shape: land at a flat height out to 10 km, each biome a ring around the origin, ocean beyond.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }
    private const float GroundHeight = 40f;
    private const float WaterLevel = 30f;
    private const float WorldRadius = 10000f;

    private static readonly (float radius, Heightmap.Biome biome)[] Rings =
    {
        (1000f, Heightmap.Biome.Meadows), (2500f, Heightmap.Biome.BlackForest), (3500f, Heightmap.Biome.Swamp),
        (4500f, Heightmap.Biome.Mountain), (5500f, Heightmap.Biome.Plains), (6500f, Heightmap.Biome.Mistlands),
        (8000f, Heightmap.Biome.AshLands), (WorldRadius, Heightmap.Biome.DeepNorth)
    };

    public WorldGenerator() { instance = this; }

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        foreach (var ring in Rings)
            if (d < ring.radius) return ring.biome;
        return Heightmap.Biome.Ocean;
    }

    public float GetHeight(float wx, float wy) => GetBiome(wx, wy) == Heightmap.Biome.Ocean ? WaterLevel - 10f : GroundHeight;
}

public class ZoneSystem : MonoBehaviour
{
    public class LocationInstance
    {
        public string m_name;
        public Vector3 m_position;
    }

    public static ZoneSystem instance { get; private set; }
    public List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    protected virtual void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null) new WorldGenerator();
        m_locationInstances.Add(new LocationInstance
        {
            m_name = "StartTemple",
            m_position = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f)
        });
        // The ground that casts hit: one level terrain collider at the land's height.
        var ground = new GameObject("Terrain", typeof(Heightmap), typeof(TerrainCollider)) { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.position = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);
    }

    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;

    /// <summary>The ground, or the top of the highest solid collider above it at that point (characters do not count).</summary>
    public float GetSolidHeight(Vector3 p) => GetSolidHeight(p, GetGroundHeight(p) + 1000f);

    /// <summary>The same, counting only colliders whose top is below the height from (what stands under a character).</summary>
    internal float GetSolidHeight(Vector3 p, float from)
    {
        float top = GetGroundHeight(p);
        if (from <= top) return top;
        foreach (RaycastHit hit in Physics.SphereCastAll(new Vector3(p.x, from, p.z), 0f, Vector3.down, from - top, -1, QueryTriggerInteraction.Ignore))
            if (hit.point.y > top && !hit.collider.GetComponentInParent<Character>()) top = hit.point.y;
        return top;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = null;
        float best = float.MaxValue;
        foreach (LocationInstance l in m_locationInstances)
        {
            float d = Vector3.Distance(l.m_position, point);
            if (l.m_name == name && d < best) { best = d; closest = l; }
        }
        return closest != null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
}

/// <summary>A terrain edit (dig, level, raise) placed as a prefab instance. The stand-in's ground stays flat, so
/// an edit only removes itself again, as the game's does once applied.</summary>
public class TerrainOp : MonoBehaviour
{
    protected virtual void Awake()
    {
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>Days passed (a day lasts m_dayLengthSec seconds of game time) and the forced time of day or weather.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    public long m_dayLengthSec = 1200L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";

    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    private double Now() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

    public int GetDay() => (int)(Now() / m_dayLengthSec);
}

public static class Version
{
    public static string GetVersionString(bool includeMercurialHash = false) => "0.220.5";
}

/// <summary>The running game session: Start, then the local player is spawned.</summary>
public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    protected virtual void Start()
    {
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
    }

    /// <summary>The local player's save: one file under the working folder.</summary>
    private static string PlayerSavePath => System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "characters", "Player.fch");
    private float m_saveInterval = 1800f;
    private float m_saveTimer;

    protected virtual void Update()
    {
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer > m_saveInterval) { m_saveTimer = 0f; SavePlayerProfile(); }
    }

    /// <summary>Writes the local player (Player.Save) to the save file; the game calls it periodically and on quit.</summary>
    public void SavePlayerProfile()
    {
        if (!Player.m_localPlayer) return;
        var pkg = new ZPackage();
        Player.m_localPlayer.Save(pkg);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PlayerSavePath));
        System.IO.File.WriteAllBytes(PlayerSavePath, pkg.GetArray());
    }

    /// <summary>Instantiates the Player prefab at the point, makes it the local player and loads its save if there is one.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
        if (!prefab) return null;
        Player player = Instantiate(prefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        if (player) player.SetLocalPlayer();
        if (player && System.IO.File.Exists(PlayerSavePath)) player.Load(new ZPackage(System.IO.File.ReadAllBytes(PlayerSavePath)));
        return player;
    }
}
