// Plain stand-in for the game's classes that the plug-in uses. The host's part sets health,
// maximum health, death, teleporting and free fly through the public fields.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class Character : MonoBehaviour
{
    public float m_health;
    public float m_maxHealth;

    public float GetHealth() => m_health;

    public float GetMaxHealth() => m_maxHealth;

    // Not inlined, so the Harmony patch on it always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool triggerEffects)
    {
        m_health = Mathf.Max(0f, m_health - hit.m_damage);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public bool m_dead;
    public bool m_teleporting;

    public bool IsDead() => m_dead;

    public bool IsTeleporting() => m_teleporting;
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagmite,
        Catapult,
        CinderFire,
        AshlandOcean
    }

    public HitType m_hitType;
    public float m_damage;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    private void Awake()
    {
        instance = this;
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_guiMixer;

    private void Awake()
    {
        instance = this;
    }
}
