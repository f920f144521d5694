// Stand-in for Valheim's SpawnSystem data (spawn lists of creature prefabs per biome), written for HeimToolz's tests;
// not the game's code. It holds the lists only; nothing is spawned.
using System;
using System.Collections.Generic;
using UnityEngine;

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
    Mistlands = 512
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Biome m_biome = Biome.Meadows;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
