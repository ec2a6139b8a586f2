// Stand-in for Valheim's characters, their AI and input (assembly_valheim). A character moves each frame along its
// move direction; a tamed MonsterAI takes the nearest untamed living creature within 20 m as its target and walks
// to it, else to its follow target. The host holds the gamepad's controls in ZInput.m_heldPaths.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    protected ZNetView m_nview;
    public Vector3 m_lookDir = Vector3.forward;
#pragma warning disable 0169, 0414
    private float m_maxAirAltitude;
    private float m_lastGroundTouch;
    private float m_fallTimer;
    private Vector3 m_pushForce;
    private Vector3 m_rootMotion;
    private bool m_groundContact;
#pragma warning restore 0169, 0414
    private Vector3 m_moveDir;
    private bool m_run;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
    public bool IsOwner() => m_nview.IsOwner();
    public bool IsTamed() => m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    public bool IsDead() => m_nview.GetZDO().GetBool(ZDOVars.s_dead, false);
    public Vector3 GetLookDir() => m_lookDir;
    private void ResetGroundContact() => m_groundContact = false;

    public void SetMoveDir(Vector3 dir, bool run)
    {
        m_moveDir = dir;
        m_run = run;
    }

    // The physics step the host runs each frame: move along the move direction, and keep an owned ZDO in step.
    public void CustomFixedUpdate(float dt)
    {
        // Speed here is a fixed 7 m/s running or 2 m/s walking, with no rigidbody, gravity or
        // collision, unlike Valheim, whose characters move by physics at their own speed fields.
        transform.position = transform.position + m_moveDir.normalized * ((m_run ? 7f : 2f) * dt);
        if (m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
    }
}

public class Humanoid : Character
{
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_teleporting;

    public bool IsTeleporting() => m_teleporting;

    // No chat, menu or inventory is ever open here to take the input away.
    private bool TakeInput() => true;
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected ZNetView m_nview;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected void MoveTowards(Vector3 dir, bool run) => m_character.SetMoveDir(dir.normalized, run);
    protected void StopMoving() => m_character.SetMoveDir(Vector3.zero, false);
    protected virtual void SetAlerted(bool alert) => m_alerted = alert;
    public void ResetPatrolPoint() => m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
}

public sealed class MonsterAI : BaseAI
{
    private GameObject m_follow;
    private Character m_targetCreature;
#pragma warning disable 0414, 0649
    private Component m_targetStatic;
    private bool m_sleeping;
#pragma warning restore 0414, 0649

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public Character GetTargetCreature() => m_targetCreature;
    public Component GetStaticTarget() => m_targetStatic;
    private void Wakeup() => m_sleeping = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        UpdateTarget();
        var target = m_targetCreature != null ? m_targetCreature.gameObject : m_follow;
        var offset = target == null ? Vector3.zero : target.transform.position - transform.position;
        if (offset.magnitude > 3f) MoveTowards(offset, offset.magnitude > 10f);
        else StopMoving();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget()
    {
        m_targetCreature = null;
        if (!m_character.IsTamed()) return;
        var nearest = 20f;
        foreach (var other in Character.GetAllCharacters())
        {
            var distance = (other.transform.position - transform.position).magnitude;
            if (other is Player || other.IsTamed() || other.IsDead() || distance > nearest) continue;
            nearest = distance;
            m_targetCreature = other;
            SetAlerted(true);
        }
    }
}

public sealed class Tameable : MonoBehaviour
{
    public bool m_haveRider;

    public bool HaveRider() => m_haveRider;
}

public sealed class ZSyncTransform : MonoBehaviour
{
#pragma warning disable 0169, 0414
    private float m_targetPosTimer;
    private bool m_haveTempRelPos;
    private Vector3 m_positionCached;
    private Vector3 m_velocityCached;
    private Vector3 m_lastLocalVelocity;
#pragma warning restore 0169, 0414

    public void SyncNow() => GetComponent<ZNetView>().GetZDO().SetPosition(transform.position);
}

public sealed class ZInput
{
    public static ZInput instance;
    public bool m_gamepadEnabled = true;
    // The gamepad's controls that the host holds down, by path.
    public readonly HashSet<string> m_heldPaths = new HashSet<string>();
    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>
    {
        { "JoyLTrigger", new ButtonDef("<Gamepad>/leftTrigger") },
        { "JoyButtonX", new ButtonDef("<Gamepad>/buttonWest") },
        { "JoyButtonA", new ButtonDef("<Gamepad>/buttonSouth") },
        { "JoyButtonB", new ButtonDef("<Gamepad>/buttonEast") },
    };

    public ZInput()
    {
        instance = this;
    }

    public sealed class ButtonDef
    {
        private readonly string m_path;
        internal bool m_wasHeld;

        public ButtonDef(string path)
        {
            m_path = path;
        }

        public bool Held { get; internal set; }
        public bool Pressed => Held && !m_wasHeld;
        public bool Released => !Held && m_wasHeld;

        public string GetActionPath(bool gamepad) => m_path;
    }

    public static bool IsGamepadEnabled() => instance.m_gamepadEnabled;
    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out var def) ? def : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate()
    {
        foreach (var def in m_buttons.Values)
        {
            def.m_wasHeld = def.Held;
            def.Held = m_gamepadEnabled && m_heldPaths.Contains(def.GetActionPath(true));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => instance.GetButtonDef(name)?.Held == true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => instance.GetButtonDef(name)?.Pressed == true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => instance.GetButtonDef(name)?.Released == true;
}

public sealed class Hud
{
    public static Hud instance;

    public Hud()
    {
        instance = this;
    }
}
