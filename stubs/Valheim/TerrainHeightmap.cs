// Stand-in for Valheim's Heightmap and TerrainComp (game classes), written for HeimToolz's tests; not the game's code.
// A heightmap is an m_width x m_width square of cells centred on its transform; vertex (x, y), 0..m_width, sits at
// position + ((x - m_width/2) * m_scale, height, (y - m_width/2) * m_scale). Heights are world heights: the base
// grid m_heights plus the level and smooth deltas of its TerrainComp. A BoxCollider spans the surface so that
// physics raycasts find the heightmap.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        Meadows = 1,
        BlackForest = 8
    }

    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskNothing = new Color(0f, 0f, 0f, 1f);
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    // Base heights, (m_width + 1)^2, index y * (m_width + 1) + x.
    public float[] m_heights;
    // Base paint, m_width^2, index y * m_width + x.
    public Color[] m_basePaint;
    /// <summary>
    /// Counts Poke calls for tests to read; the game's Heightmap keeps no such counter.
    /// </summary>
    public int m_pokeCount;
    [NonSerialized] public TerrainComp m_terrainComp;

    public void Awake()
    {
        EnsureGrid();
        if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this);
        UpdateCollider();
    }

    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public void EnsureGrid()
    {
        int n = (m_width + 1) * (m_width + 1);
        if (m_heights == null || m_heights.Length != n) m_heights = new float[n];
        if (m_basePaint == null || m_basePaint.Length != m_width * m_width)
        {
            m_basePaint = new Color[m_width * m_width];
            for (int i = 0; i < m_basePaint.Length; i++) m_basePaint[i] = m_paintMaskNothing;
        }
    }

    // Sets every base vertex to one world height and refits the collider.
    public void SetBaseHeight(float height)
    {
        EnsureGrid();
        for (int i = 0; i < m_heights.Length; i++) m_heights[i] = height;
        UpdateCollider();
    }

    public void SetBaseHeight(int x, int y, float height)
    {
        EnsureGrid();
        m_heights[y * (m_width + 1) + x] = height;
    }

    public bool IsPointInside(Vector3 point)
    {
        float half = m_width * 0.5f * m_scale;
        Vector3 p = transform.position;
        return point.x >= p.x - half && point.x <= p.x + half && point.z >= p.z - half && point.z <= p.z + half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            if (h != null && h.gameObject.activeInHierarchy && h.IsPointInside(point)) return h;
        }
        return null;
    }

    public TerrainComp GetTerrainComp()
    {
        if (m_terrainComp != null) return m_terrainComp;
        foreach (TerrainComp c in TerrainComp.s_instances)
        {
            if (c != null && c.m_hmap == this) return m_terrainComp = c;
        }
        return null;
    }

    // Returns this heightmap's TerrainComp, creating it on a child object (with a ZNetView) when missing.
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = GetTerrainComp();
        if (comp != null) return comp;
        // Builds a bare object with a ZNetView and a TerrainComp, where the game instantiates its
        // terrain compiler prefab.
        GameObject go = new GameObject("TerrainComp");
        go.transform.SetParent(transform, false);
        go.AddComponent<ZNetView>();
        comp = go.AddComponent<TerrainComp>();
        if (comp.m_hmap == null) comp.m_hmap = this;
        comp.EnsureArrays();
        m_terrainComp = comp;
        return comp;
    }

    public float GetHeight(int x, int y)
    {
        EnsureGrid();
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        int i = y * (m_width + 1) + x;
        float height = m_heights[i];
        TerrainComp comp = GetTerrainComp();
        if (comp != null && comp.EnsureArrays() && i < comp.m_levelDelta.Length) height += comp.m_levelDelta[i] + comp.m_smoothDelta[i];
        return height;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (!IsPointInside(worldPos)) return false;
        Vector3 p = transform.position;
        float fx = (worldPos.x - p.x) / m_scale + m_width / 2;
        float fy = (worldPos.z - p.z) / m_scale + m_width / 2;
        int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1);
        int y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, m_width - 1);
        float tx = Mathf.Clamp01(fx - x0), ty = Mathf.Clamp01(fy - y0);
        float a = Mathf.Lerp(GetHeight(x0, y0), GetHeight(x0 + 1, y0), tx);
        float b = Mathf.Lerp(GetHeight(x0, y0 + 1), GetHeight(x0 + 1, y0 + 1), tx);
        height = Mathf.Lerp(a, b, ty);
        return true;
    }

    public Color GetPaintMask(int x, int y)
    {
        EnsureGrid();
        x = Mathf.Clamp(x, 0, m_width - 1);
        y = Mathf.Clamp(y, 0, m_width - 1);
        int i = y * m_width + x;
        TerrainComp comp = GetTerrainComp();
        if (comp != null && comp.EnsureArrays() && comp.m_modifiedPaint[i]) return comp.m_paintMask[i];
        return m_basePaint[i];
    }

    // The terrain changed: refit the collider to the new surface.
    public void Poke(bool delayed)
    {
        // delayed is ignored and the collider is refit at once; the game's Poke with delayed true
        // rebuilds a moment later.
        m_pokeCount++;
        UpdateCollider();
    }

    public void UpdateCollider()
    {
        EnsureGrid();
        float min = float.MaxValue, max = float.MinValue;
        for (int y = 0; y <= m_width; y++)
        {
            for (int x = 0; x <= m_width; x++)
            {
                float h = GetHeight(x, y);
                if (h < min) min = h;
                if (h > max) max = h;
            }
        }
        BoxCollider box = GetComponent<BoxCollider>();
        if (box == null) box = gameObject.AddComponent<BoxCollider>();
        float thickness = Mathf.Max(0.2f, max - min);
        box.center = new Vector3(0f, (min + max) * 0.5f - transform.position.y, 0f);
        box.size = new Vector3(m_width * m_scale, thickness, m_width * m_scale);
    }
}

public class TerrainComp : MonoBehaviour
{
    public static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    [NonSerialized] public Heightmap m_hmap;
    public ZNetView m_nview;
    public float[] m_levelDelta;
    public float[] m_smoothDelta;
    public bool[] m_modifiedHeight;
    public Color[] m_paintMask;
    public bool[] m_modifiedPaint;
    public int m_saveCount;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_hmap == null) m_hmap = GetComponentInParent<Heightmap>();
        if (!s_instances.Contains(this)) s_instances.Add(this);
        if (EnsureArrays()) Load();
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // Sizes the arrays from the heightmap's width; false while no heightmap is known.
    public bool EnsureArrays()
    {
        if (m_hmap == null) return false;
        int w = m_hmap.m_width, n = (w + 1) * (w + 1);
        if (m_levelDelta == null || m_levelDelta.Length != n) m_levelDelta = new float[n];
        if (m_smoothDelta == null || m_smoothDelta.Length != n) m_smoothDelta = new float[n];
        if (m_modifiedHeight == null || m_modifiedHeight.Length != n) m_modifiedHeight = new bool[n];
        if (m_paintMask == null || m_paintMask.Length != w * w) m_paintMask = new Color[w * w];
        if (m_modifiedPaint == null || m_modifiedPaint.Length != w * w) m_modifiedPaint = new bool[w * w];
        return true;
    }

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        foreach (TerrainComp c in s_instances)
        {
            if (c != null && c.m_hmap != null && c.m_hmap.IsPointInside(point) && c.EnsureArrays()) return c;
        }
        return null;
    }

    // Writes the deltas, flags and paint into the ZDO (byte[] under "TCData").
    public void Save(bool clearPending)
    {
        m_saveCount++;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null || !EnsureArrays()) return;
        int n = m_levelDelta.Length, p = m_paintMask.Length;
        // The arrays are laid back to back in n*9 + p*17 bytes, e.g. width 64 gives 4225*9 +
        // 4096*17 = 107657 bytes; the game writes a versioned ZPackage that it compresses, so
        // neither can read the other's data.
        byte[] data = new byte[n * 9 + p * 17];
        Buffer.BlockCopy(m_levelDelta, 0, data, 0, n * 4);
        Buffer.BlockCopy(m_smoothDelta, 0, data, n * 4, n * 4);
        for (int i = 0; i < n; i++) data[n * 8 + i] = m_modifiedHeight[i] ? (byte)1 : (byte)0;
        float[] paint = new float[p * 4];
        for (int i = 0; i < p; i++) { paint[i * 4] = m_paintMask[i].r; paint[i * 4 + 1] = m_paintMask[i].g; paint[i * 4 + 2] = m_paintMask[i].b; paint[i * 4 + 3] = m_paintMask[i].a; }
        Buffer.BlockCopy(paint, 0, data, n * 9, p * 16);
        for (int i = 0; i < p; i++) data[n * 9 + p * 16 + i] = m_modifiedPaint[i] ? (byte)1 : (byte)0;
        zdo.Set(ZDOVars.s_tcData, data);
    }

    public void Load()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        byte[] data = zdo != null ? zdo.GetByteArray(ZDOVars.s_tcData, null) : null;
        if (data == null || !EnsureArrays()) return;
        int n = m_levelDelta.Length, p = m_paintMask.Length;
        // Data of any other length, such as data saved at another width, is ignored and the arrays
        // keep their current values.
        if (data.Length != n * 9 + p * 17) return;
        Buffer.BlockCopy(data, 0, m_levelDelta, 0, n * 4);
        Buffer.BlockCopy(data, n * 4, m_smoothDelta, 0, n * 4);
        for (int i = 0; i < n; i++) m_modifiedHeight[i] = data[n * 8 + i] != 0;
        float[] paint = new float[p * 4];
        Buffer.BlockCopy(data, n * 9, paint, 0, p * 16);
        for (int i = 0; i < p; i++) m_paintMask[i] = new Color(paint[i * 4], paint[i * 4 + 1], paint[i * 4 + 2], paint[i * 4 + 3]);
        for (int i = 0; i < p; i++) m_modifiedPaint[i] = data[n * 9 + p * 16 + i] != 0;
    }
}
