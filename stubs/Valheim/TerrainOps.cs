// Stand-in for Valheim's TerrainOp, TerrainModifier and ClutterSystem (game classes), written for HeimToolz's
// tests; not the game's code. TerrainOp and TerrainModifier carry the settings a terrain piece applies;
// ClutterSystem records the grass resets it is asked for.
using System;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public bool m_smooth;
        public float m_smoothRadius = 3f;
        public bool m_paintCleared = true;
        public float m_paintRadius = 2f;
    }

    public Settings m_settings = new Settings();
}

public class TerrainModifier : MonoBehaviour
{
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 3f;
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public Vector3 m_lastResetCenter;
    public float m_lastResetRadius;
    public int m_resetCount;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ResetGrass(Vector3 center, float radius)
    {
        m_lastResetCenter = center;
        m_lastResetRadius = radius;
        m_resetCount++;
    }
}
