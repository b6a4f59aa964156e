// Stand-in for the game (Valheim): holds only what this project uses.
// The world's generated shape: ground height and biome at any point. There is no noise here; the host shapes
// the world through m_heightFunction and m_biomeFunction (x, z in world metres). Left unset, the ground is flat
// at m_baseHeight and every point above water is m_baseBiome, every point below it Ocean.
using System;
using UnityEngine;

public class WorldGenerator
{
    private static WorldGenerator m_instance;

    public static WorldGenerator instance => m_instance;

    public Func<float, float, float> m_heightFunction;
    public Func<float, float, Heightmap.Biome> m_biomeFunction;
    public float m_baseHeight = 40f;
    public Heightmap.Biome m_baseBiome = Heightmap.Biome.Meadows;

    /// <summary>Starts a world's generator: WorldGenerator.instance becomes it.</summary>
    public static WorldGenerator Initialize()
    {
        m_instance = new WorldGenerator();
        return m_instance;
    }

    public static void Deitialize() => m_instance = null;

    public float GetHeight(float wx, float wy) =>
        m_heightFunction != null ? m_heightFunction(wx, wy) : m_baseHeight;

    public float GetHeight(Vector3 point) => GetHeight(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        if (m_biomeFunction != null) return m_biomeFunction(wx, wy);
        float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
        return GetHeight(wx, wy) < water ? Heightmap.Biome.Ocean : m_baseBiome;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
}
