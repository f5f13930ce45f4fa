// Stand-in for Valheim's characters (Character, Player, PlayerController, BaseAI, HitData). They move by
// SetMoveDir at walk, jog or run speed, step up small rises, are stopped by taller boxes unless jumping, fall to
// what is below, and swim where the sea is deeper than m_swimDepth; the player spends stamina running and regains
// it otherwise. PlayerController hands the player's own keys (ZInput) to Player.SetControls every frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private const float StepHeight = 0.5f, Height = 1.8f, Radius = 0.3f, Gravity = 20f;
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public float m_walkSpeed = 1.6f, m_speed = 4f, m_runSpeed = 7f, m_swimSpeed = 2f, m_jumpForce = 8f;
    public float m_swimDepth = 2f;

    protected Vector3 m_moveDir;
    protected bool m_run, m_walk, m_crouching;
    private bool m_onGround = true, m_swimming;
    private float m_velocityY;

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsDead() => m_health <= 0f;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => m_swimming;
    public virtual bool IsAttached() => false;
    public virtual bool IsDebugFlying() => false;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;
    public bool GetWalk() => m_walk;
    public bool IsCrouching() => m_crouching;
    protected void SetCrouch(bool crouch) => m_crouching = crouch;

    public virtual void Jump(bool force = false)
    {
        if (!m_onGround && !force) return;
        m_velocityY = m_jumpForce;
        m_onGround = false;
    }

    /// <summary>A hit lands: the damage is taken and OnDamaged told.</summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        OnDamaged(hit);
    }

    protected virtual void OnDamaged(HitData hit) { }

    protected virtual bool HaveStamina() => true;
    protected virtual void SpendRunStamina(float dt, bool running) { }

    private void FixedUpdate()
    {
        float dt = Time.deltaTime;
        Vector3 pos = transform.position;
        Vector3 dir = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (dir.magnitude > 1f) dir = dir.normalized;
        bool running = dir != Vector3.zero && m_run && !m_walk && !m_swimming && HaveStamina();
        SpendRunStamina(dt, running);
        float speed = m_swimming ? m_swimSpeed : m_walk ? m_walkSpeed : running ? m_runSpeed : m_speed;
        Vector3 next = pos + dir * (speed * dt);
        // A swimmer pulls himself up onto anything a step above the surface.
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;
        float reach = StepHeight + (m_swimming ? water - pos.y : 0f);
        if (dir != Vector3.zero && !Blocked(pos, next, reach)) { pos.x = next.x; pos.z = next.z; }

        float floor = Floor(pos, reach);
        m_swimming = water - floor > m_swimDepth;
        if (m_swimming)
        {
            pos.y = water - m_swimDepth;
            m_velocityY = 0f;
            m_onGround = false;
        }
        else if (m_velocityY <= 0f && pos.y - floor <= StepHeight)
        {
            pos.y = floor; // steps up a small rise, or down with the ground
            m_velocityY = 0f;
            m_onGround = true;
        }
        else
        {
            m_velocityY -= Gravity * dt;
            pos.y = Mathf.Max(floor, pos.y + m_velocityY * dt);
            m_onGround = pos.y <= floor;
            if (m_onGround) m_velocityY = 0f;
        }
        transform.position = pos;
    }

    // A box that the body would newly run into, taller than it reaches and not overhead.
    private static bool Blocked(Vector3 pos, Vector3 next, float reach)
    {
        foreach (BoxCollider box in Physics.Boxes(~0))
            if (box.max.y > pos.y + reach && box.min.y < pos.y + Height && box.Covers(next.x, next.z, Radius) && !box.Covers(pos.x, pos.z, Radius))
                return true;
        return false;
    }

    // The highest top under the feet that they reach; far below where there is nothing.
    private static float Floor(Vector3 pos, float reach)
    {
        float floor = -1000f;
        foreach (BoxCollider box in Physics.Boxes(~0))
            if (box.Covers(pos.x, pos.z) && box.max.y <= pos.y + reach && box.max.y > floor) floor = box.max.y;
        return floor;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public bool m_autoRun;
    public float m_maxStamina = 100f, m_stamina = 100f, m_runStaminaDrain = 10f, m_staminaRegen = 6f;
    // Set by the host: sitting or at the helm, teleporting, debug flying, in a cutscene, in the intro.
    public bool m_attached, m_teleporting, m_debugFly, m_inCutscene, m_intro;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    public override bool IsAttached() => m_attached;
    public override bool IsDebugFlying() => m_debugFly;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InIntro() => m_intro;

    /// <summary>Targeted: some living creature's AI has the player as its target.</summary>
    public bool IsTargeted()
    {
        foreach (Character c in GetAllCharacters())
            if (!c.IsDead() && c.GetBaseAI()?.m_targetCreature == this) return true;
        return false;
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    protected override bool HaveStamina() => m_stamina > 0f;
    protected override void SpendRunStamina(float dt, bool running) =>
        m_stamina = Mathf.Clamp(m_stamina + (running ? -m_runStaminaDrain : m_staminaRegen) * dt, 0f, m_maxStamina);

    /// <summary>The frame's controls, from the player's own keys (PlayerController).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (autoRun) m_autoRun = !m_autoRun;
        SetMoveDir(movedir);
        SetRun(run);
        if (jump) Jump();
        if (crouch) SetCrouch(!m_crouching);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit) { }
}

/// <summary>Passes the local player's keys to SetControls every frame: WASD move, Mouse0 attack, Mouse2 secondary
/// attack, Mouse1 block, Space jump, LeftControl crouch, LeftShift run, Q auto-run, LeftAlt dodge.</summary>
public class PlayerController : MonoBehaviour
{
    private void FixedUpdate()
    {
        Player player = GetComponent<Player>();
        if (player == null || player != Player.m_localPlayer) return;
        Vector3 move = Vector3.zero;
        if (ZInput.GetKey(KeyCode.W)) move += Vector3.forward;
        if (ZInput.GetKey(KeyCode.S)) move += Vector3.back;
        if (ZInput.GetKey(KeyCode.D)) move += Vector3.right;
        if (ZInput.GetKey(KeyCode.A)) move += Vector3.left;
        player.SetControls(move, ZInput.GetKeyDown(KeyCode.Mouse0), ZInput.GetKey(KeyCode.Mouse0),
            ZInput.GetKeyDown(KeyCode.Mouse2), ZInput.GetKey(KeyCode.Mouse2), ZInput.GetKeyDown(KeyCode.Mouse1), ZInput.GetKey(KeyCode.Mouse1),
            ZInput.GetKeyDown(KeyCode.Space), ZInput.GetKeyDown(KeyCode.LeftControl), ZInput.GetKey(KeyCode.LeftShift),
            ZInput.GetKeyDown(KeyCode.Q), ZInput.GetKeyDown(KeyCode.LeftAlt));
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;
    public Character m_targetCreature;

    public bool IsAlerted() => m_alerted;

    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}
