// Stand-in for Valheim's Ship and Vagon (game classes), written for HeimToolz's tests; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public float m_backwardForce = 0.5f;
    public float m_sailForceFactor = 1f;
    public List<Player> m_players = new List<Player>();
    // Name of the status effect that lets a player aboard steer the wind.
    public string m_windControlEffect = "GP_Moder";

    private void Awake()
    {
        if (m_players == null) m_players = new List<Player>();
    }

    // True while a player aboard has the wind-control status effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWindControllActive()
    {
        int hash = m_windControlEffect.GetStableHashCode();
        foreach (Player player in m_players)
        {
            if (player != null && player.GetSEMan().HaveStatusEffect(hash)) return true;
        }
        return false;
    }

    private Vector3 GetWindDir()
    {
        if (IsWindControllActive()) return transform.forward;
        return EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
    }

    // 1 with the wind straight behind the ship, 0 straight ahead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindAngleFactor()
    {
        float dot = Vector3.Dot(transform.forward, GetWindDir().normalized);
        return Mathf.Clamp01(0.5f + 0.5f * dot);
    }

    // Push of the sail along the ship's heading: size x wind strength x angle factor x m_sailForceFactor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        float intensity = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 1f;
        return transform.forward * (sailSize * intensity * GetWindAngleFactor() * m_sailForceFactor);
    }
}

public class Vagon : MonoBehaviour
{
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public Transform m_attachPoint;
    public float m_detachDistance = 2f;

    private void Awake()
    {
        if (m_attachPoint == null) m_attachPoint = transform;
    }

    // An upright cart attaches an object whose hitch point is within m_detachDistance of the cart's attach point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(GameObject go)
    {
        if (go == null || m_attachPoint == null) return false;
        if (transform.up.y < 0.1f) return false;
        Player player = go.GetComponent<Player>();
        if (player != null && (player.IsTeleporting() || player.InDodge())) return false;
        return Vector3.Distance(go.transform.position + m_attachOffset, m_attachPoint.position) < m_detachDistance;
    }
}
