// Stand-in for the game (Valheim): holds only what this project uses.
// The terrain of one loaded zone. ZoneSystem adds one to each zone it loads; FindBiome answers from the loaded
// terrain only (Biome.None where nothing is loaded), reading the biome from WorldGenerator.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    /// <summary>Squares per side; the side is m_width * m_scale metres, centred on the object.</summary>
    public int m_width = 32;
    public float m_scale = 2f;

    private void Awake()
    {
        if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 centre = transform.position;
        return point.x >= centre.x - half && point.x <= centre.x + half &&
               point.z >= centre.z - half && point.z <= centre.z + half;
    }

    public Biome GetBiome(Vector3 point) =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap && heightmap.IsPointInside(point)) return heightmap;
        return null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        return heightmap ? heightmap.GetBiome(point) : Biome.None;
    }
}
