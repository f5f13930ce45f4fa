/*
 * Steers the local player, once a key toggles it on, toward a home spot given by Route.Home or
 * back along a trail that Route.Thread fills, by setting move direction, run, walk and jumps.
 * Update runs the per-frame checks (toggle key, stop conditions, enemy scan, fording, arrival,
 * re-planning legs with the game's Pathfinding, stuck detection). Drive turns the current corner,
 * recovery or ford heading into input and stores it in _steer for the next stuck check. Plan takes
 * the first acceptable leg from the lazily produced candidates of Goals, Towards and Offsets;
 * Blocked and Wet judge ground and water by raycasts. Begin and Stop both call ResetTrip, and Stop
 * restores the walk setting Begin saved.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace OdinsStaggerHome;

// Walks the local player home, or along the thread spun by Odin's Thread, by driving the avatar:
// one decision per Drive call and one observation per Update.
internal sealed class StaggerHome : MonoBehaviour {
    /// <summary>
    /// Values of Plugin.Gait; any value other than Walk or Run falls to the stamina-driven Mix
    /// branch in Drive.
    /// </summary>
    public const string Walk = "Walk", Run = "Run", Mix = "Mix";
    /// <summary>
    /// Values of Plugin.ThreadRoute: FollowTrail walks the trail points, any other accepted route
    /// heads straight for the thread's start.
    /// </summary>
    public const string StartPoint = "StartPoint", FollowTrail = "FollowTrail";
    /// <summary>
    /// Only HandBack is ever compared against Plugin.OnDanger; every other value, KeepWalking
    /// included, walks on.
    /// </summary>
    public const string ThreadOff = "Off", KeepWalking = "KeepWalking", HandBack = "HandBack";

    /// <summary>
    /// Seconds between scheduled re-plans; setting _nextPlan to 0 elsewhere forces a re-plan on the
    /// next Update.
    /// </summary>
    private const float ReplanEvery = 1.5f;
    /// <summary>
    /// Metres the player may stray from the current path segment before OffPath triggers a re-plan.
    /// </summary>
    private const float OffLine = 2f;
    /// <summary>
    /// A corner counts as reached within this horizontal distance, and AdvanceCorners moves on.
    /// </summary>
    private const float CornerReached = 1f;
    /// <summary>
    /// Used both to refuse a trip in Begin and to end one in Update, so a trip never starts inside
    /// the arrival circle.
    /// </summary>
    private const float ArriveRadius = 3f;
    /// <summary>
    /// Trail points nearer than this are treated as already passed and skipped by Goals.
    /// </summary>
    private const float ThreadPassed = 4f;
    /// <summary>
    /// How many trail points past _trailIndex Goals considers as leg goals.
    /// </summary>
    private const int ThreadLookahead = 16;
    /// <summary>
    /// Seconds without a leg, or with every leg blocked, before Update gives up.
    /// </summary>
    private const float NoPathGiveUp = 10f;
    /// <summary>
    /// Every StuckWindow seconds, less than StuckMinMove metres of horizontal movement counts as
    /// stuck.
    /// </summary>
    private const float StuckWindow = 3f;
    private const float StuckMinMove = 0.5f;
    /// <summary>
    /// Recoveries allowed before stopping; moving ProgressResets metres from where the last one
    /// began clears the count.
    /// </summary>
    private const int MaxRecoveries = 3;
    private const float ProgressResets = 8f;
    /// <summary>
    /// Minimum seconds between jumps from Drive.
    /// </summary>
    private const float JumpEvery = 1f;
    /// <summary>
    /// Probe heights and reach for HopAhead: a hit at knee height, nothing at chest height, and a
    /// top within MaxHop.
    /// </summary>
    private const float KneeHeight = 0.4f;
    private const float ChestHeight = 1.6f;
    private const float ObstacleReach = 1f;
    private const float MaxHop = 1.2f;
    /// <summary>
    /// Distance ahead at which Blocked samples water depth and the drop.
    /// </summary>
    private const float ProbeAhead = 2.5f;
    /// <summary>
    /// Water counts as too deep above max(0.5, m_swimDepth - SwimMargin) metres.
    /// </summary>
    private const float SwimMargin = 0.6f;
    private const float SafeDrop = 4f;
    private const float EnemyCheckEvery = 0.5f;
    private const float MixFull = 0.95f;
    private const float BankSearch = 30f;
    /// <summary>
    /// Rise per horizontal metre taken as too steep; 0.78 is about 38 degrees.
    /// </summary>
    private const float SlideSlope = 0.78f;
    /// <summary>
    /// The slope is measured over SlopeRun metres sampled every SlopeStep, a window of 4 samples.
    /// </summary>
    private const float SlopeRun = 2f;
    private const float SlopeStep = 0.5f;
    /// <summary>
    /// Seconds after a finished recovery during which Towards tries wide turns on _detourSign
    /// first.
    /// </summary>
    private const float DetourFor = 8f;
    private const float DangerRemarkEvery = 10f;

    /// <summary>
    /// Set in Awake; OnDestroy clears it only while it still points at this component.
    /// </summary>
    internal static StaggerHome Instance { get; private set; }

    internal bool Active { get; private set; }

    // The thread to wind back in, as handed over by Route.Thread.
    private readonly List<Vector3> _trail = new();

    // Which side of the straight line the detour takes.
    private int _detourSign = 1;

    /// <summary>
    /// The current leg as filled by Pathfinding.GetPath; index 0 is the start, and _corner indexes
    /// the corner being steered for.
    /// </summary>
    private readonly List<Vector3> _path = new();

    // Anyone aggressive out there right now. Reused.
    private readonly List<Character> _danger = new();

    // Who has already been noted as having noticed the player, for OnDanger = KeepWalking.
    private readonly HashSet<Character> _noticed = new();

    // Which way round a sidestep goes, alternating so a blocked way does not make the mod dither.
    private int _sideSign = 1;

    /// <summary>
    /// Remark text is shown through this component, added in Awake.
    /// </summary>
    private OdinLine _line;
    /// <summary>
    /// Layer masks built once in Awake for the hop probes and the ground raycasts.
    /// </summary>
    private int _solidMask, _groundMask;

    // Where this trip ends, its name for the log, and (thread routes) the fix being aimed for.
    private Vector3 _target;
    /// <summary>
    /// Used only in log notes and the start remark.
    /// </summary>
    private string _targetName;
    /// <summary>
    /// First trail point not yet passed; Goals advances it and keeps it at or below the last index.
    /// </summary>
    private int _trailIndex;
    /// <summary>
    /// _thread means goals come from trail points; _threadGoal means the target is the thread's
    /// start, which picks ThreadEndLines on arrival.
    /// </summary>
    private bool _thread, _threadGoal;
    /// <summary>
    /// Time until which Towards puts the detour turns first.
    /// </summary>
    private float _detourUntil;

    /// <summary>
    /// The player's walk setting before the trip, put back by Stop.
    /// </summary>
    private bool _walkBefore;

    // The leg: corners walked through, and which one we're turning for.
    private int _corner;
    /// <summary>
    /// _havePath says whether _path holds a usable leg; _lastLeg is when one was last found, for
    /// the give-up timer.
    /// </summary>
    private bool _havePath;
    private float _nextPlan, _lastLeg;
    /// <summary>
    /// Its low bit mirrors the side Towards tries first; it is bumped whenever a leg is blocked, no
    /// leg is found or a recovery ends.
    /// </summary>
    private int _planTurn;

    // This frame's direction, written by Drive for the next Update's stuck check to read back.
    private Vector3 _steer;

    // Mix: walking once stamina falls below MixRestBelow, then running again when it is nearly full.
    private bool _resting;
    /// <summary>
    /// Earliest time Drive may jump again.
    /// </summary>
    private float _nextJump;

    // Swimming: heading for the nearest footing.
    private bool _fording;
    /// <summary>
    /// The bank picked once by FindBank when swimming begins; Steering heads there while _fording.
    /// </summary>
    private Vector3 _ford;
    private float _nextEnemyCheck;
    /// <summary>
    /// Earliest times for the next noticed and hurt remarks, throttling them to one per
    /// DangerRemarkEvery.
    /// </summary>
    private float _nextNoticedRemark, _nextHurtRemark;

    // Stuck detection and its recoveries.
    private float _stuckCheckAt;
    /// <summary>
    /// Position at the start of the current stuck window.
    /// </summary>
    private Vector3 _stuckFrom;
    private int _recoveries;
    /// <summary>
    /// Where the latest recovery began; travelling ProgressResets from here clears _recoveries.
    /// </summary>
    private Vector3 _recoveredAt;
    private Recovery _recovery;
    /// <summary>
    /// End of the current recovery phase; Drive zeroes it to cut a blocked sidestep short.
    /// </summary>
    private float _recoveryUntil;
    private Vector3 _recoveryDir;
    /// <summary>
    /// Makes a Jump recovery jump once only.
    /// </summary>
    private bool _recoveryJumped;
    private float _nextBlockedLog;
    /// <summary>
    /// Time every leg first came up blocked, or -1 while movement is free.
    /// </summary>
    private float _blockedSince = -1f;
    /// <summary>
    /// _swayFailed stops Sway retrying a failed request until Begin clears it.
    /// </summary>
    private bool _swaying, _swayFailed;

    /// <summary>
    /// Remark uses this to avoid showing the same line twice running.
    /// </summary>
    private string _lastRemark;

    /// <summary>
    /// Looked up by reflection; Begin checks it for null before invoking it.
    /// </summary>
    private static readonly MethodInfo SetCrouch = AccessTools.Method(typeof(Character), "SetCrouch");

    /// <summary>
    /// {0} is the distance from Distance, {1} the destination name.
    /// </summary>
    private static readonly string[] StartLines = {
        "Home it is. {0} to {1}, give or take a wrong turn.",
        "Left foot. Right foot. {0} to {1}.",
        "Odin has your elbow. {0} to {1}. Try not to sing.",
        "{0} to {1}. Odin has walked further for worse company."
    };
    /// <summary>
    /// {0} is the trail length from Distance.
    /// </summary>
    private static readonly string[] ThreadLines = {
        "Back along your own thread, {0} of it. Odin remembers the way, even if you don't.",
        "Following your footsteps back, {0}. They wander a bit. So did you.",
        "{0} of thread to wind back in. Odin will hold the ball."
    };
    private static readonly string[] StartPointLines = {
        "Back to where your thread starts, {0} as the raven flies. Odin isn't retracing your wobbles.",
        "The start of your thread, {0} off. Odin knows a shorter way than the one you took."
    };
    private static readonly string[] ArriveLines = {
        "Home. Mostly in one piece.",
        "Here we are. Odin will not be carrying you upstairs.",
        "Home. The mead can stay where it is.",
        "Arrived. Odin has walked worse, but not recently."
    };
    private static readonly string[] ThreadEndLines = {
        "That's where the thread starts. Odin's end of the bargain is done.",
        "End of the thread. Where you go from here is your business."
    };
    private static readonly string[] StuckLines = {
        "Odin has tried three ways round this. Your turn.",
        "Stuck. Odin blames the scenery.",
        "This is as far as Odin's patience goes. Take the reins."
    };
    private static readonly string[] NoWayLines = {
        "Odin can't see a way from here. He's looked.",
        "No path Odin trusts from here. Walk a little, then ask again."
    };
    private static readonly string[] EnemyLines = {
        "Company. Odin hands you back your legs.",
        "Something has noticed you. Odin suggests you notice it back.",
        "Not alone. Odin lets go of your elbow."
    };
    private static readonly string[] NoticedLines = {
        "Something's taken an interest. Odin's ignoring it.",
        "You've been spotted. Odin is pretending he hasn't seen it.",
        "Company. Odin isn't stopping for it, and neither are you.",
        "Something with teeth is watching. Odin walks on, with dignity."
    };
    private static readonly string[] WalkOnHurtLines = {
        "That'll bruise. Odin walks on.",
        "Ouch. Home is still that way.",
        "You're bleeding. Odin assumes it's a flesh wound.",
        "Hit. Odin has seen worse, mostly on you."
    };
    private static readonly string[] HurtLines = {
        "Ouch. Odin lets go.",
        "You're bleeding. Odin assumed you'd want to deal with that yourself."
    };
    private static readonly string[] AshoreLines = {
        "Dry land. Odin hands you back, damp.",
        "Out of the water. Odin isn't asking how you got in."
    };
    private static readonly string[] LetGoLines = {
        "Your legs, then.",
        "Odin lets go of your elbow.",
        "As you wish. Odin will be at the bar."
    };
    private static readonly string[] NoHomeLines = {
        "No bed, no spawn, no idea. Odin can't walk you home if you haven't got one."
    };
    private static readonly string[] AlreadyHomeLines = {
        "You're already home. Odin checked twice.",
        "This is home. Odin suggests sitting down."
    };

    /// <summary>
    /// Recoveries run in order Jump, BackUp, Sidestep; CheckStuck starts at BackUp when no hop is
    /// ahead.
    /// </summary>
    private enum Recovery {
        None = 0,
        Jump = 1,
        BackUp = 2,
        Sidestep = 3
    }

    private void Awake() {
        Instance = this;
        _line = gameObject.AddComponent<OdinLine>();

        // The ground mask adds blocker and vehicle so ground and water probes land on those too;
        // the hop probes use the narrower solid mask.
        _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "terrain", "blocker", "vehicle");
    }

    private void OnDestroy() {
        // Releases any requested camera sway even when no trip is running.
        Sway(false);
        if (Instance == this) Instance = null;
    }

    internal void OnLogout() {
        // Stop does nothing while inactive, so the sway is also released here directly.
        Stop(Player.m_localPlayer, "you logged out");
        Sway(false);
    }

    private void Update() {
        Player player = Player.m_localPlayer;
        // With no local player the trip is dropped without Stop, so no input is reset or line
        // shown; the next Begin calls ResetTrip.
        if (player == null) {
            Active = false;
            Sway(false);
            return;
        }

        // The toggle key is ignored while typing; pressing it during a trip hands control back.
        if (Plugin.Enabled.Value && !Typing() && Pressed(Plugin.ToggleKey.Value)) {
            if (Active) Stop(player, "you pressed the key again", LetGoLines);
            else Begin(player);
        }

        if (!Active) return;
        if (!Plugin.Enabled.Value) { Stop(player, "the mod was switched off"); return; }

        // Called every frame, but Sway returns early unless the wanted state changes.
        Sway(Plugin.DrunkCamWhileWalking.Value);

        if (player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.IsDebugFlying()) { Stop(player, "you died, teleported, flew or a cutscene started"); return; }

        if (player.IsAttached()) { Stop(player, "you sat down, took a ship's helm or something else took hold of you"); return; }

        // Drive clears m_autoRun on every call, so finding it set means something else turned it
        // on.
        if (player.m_autoRun) { Stop(player, "auto-run came on (the game's or another mod's)"); return; }

        // Throttled to every EnemyCheckEvery seconds; _danger is refilled by EnemiesNear on each
        // check.
        if (Time.time >= _nextEnemyCheck) {
            _nextEnemyCheck = Time.time + EnemyCheckEvery;
            if (EnemiesNear(player, _danger)) {
                if (Plugin.OnDanger.Value == HandBack) {
                    Stop(player, Describe(player, _danger[0]) + " has noticed you", EnemyLines);
                    return;
                }
                // _noticed makes each enemy noted once per trip; the remark is further throttled
                // by _nextNoticedRemark.
                foreach (Character c in _danger)
                    if (_noticed.Add(c)) {
                        Note(Describe(player, c) + " has noticed you; walking on (OnDanger = KeepWalking).");
                        if (Time.time >= _nextNoticedRemark) {
                            _nextNoticedRemark = Time.time + DangerRemarkEvery;
                            Remark(NoticedLines);
                        }
                    }
            }
        }

        Vector3 pos = player.transform.position;

        // While swimming, the bank is chosen once and Drive steers to it; arrival, planning and
        // stuck checks are skipped.
        if (player.IsSwimming()) {
            if (!_fording) {
                _fording = true;
                _ford = FindBank(pos);
                Note("Swimming at " + Fmt(pos) + ": heading for the bank at " + Fmt(_ford) + ".");
            }
            return;
        }
        if (_fording) {
            // After fording, touching ground ends the trip; in the air or wading it keeps waiting.
            if (player.IsOnGround()) Stop(player, "you swam ashore", AshoreLines);
            return;
        }

        // Arrival is judged horizontally, so height differences at the target do not matter.
        if (Horizontal(pos - _target).magnitude <= ArriveRadius) {
            Stop(player, "arrived", _threadGoal ? ThreadEndLines : ArriveLines);
            return;
        }

        if (Paused()) return;

        // A running recovery takes over; no corners advance and no planning happens until
        // StepRecovery ends it.
        if (_recovery != Recovery.None) { StepRecovery(player); return; }

        AdvanceCorners(pos);
        // Re-plan on the timer, when a forced re-plan is due, or when the player has strayed from
        // the segment.
        if (Time.time >= _nextPlan || (_havePath && OffPath(pos))) Plan(player);

        // No leg found for a long stretch: give up with a line, not a silent stand-still.
        if (!_havePath && Time.time - _lastLeg > NoPathGiveUp) {
            Stop(player, string.Format("no leg found for {0:0} s", NoPathGiveUp), NoWayLines);
            return;
        }
        // _blockedSince is set by Drive on a blocked leg and cleared once a free direction is
        // driven.
        if (_blockedSince >= 0 && Time.time - _blockedSince > NoPathGiveUp) {
            Stop(player, string.Format("water or a drop in the way of every leg for {0:0} s", NoPathGiveUp), NoWayLines);
            return;
        }

        CheckStuck(player, pos);
    }

    /// <summary>
    /// Begin does nothing while the player is busy or attached; a trip needs a target farther than
    /// ArriveRadius.
    /// </summary>
    private void Begin(Player player) {
        if (Busy(player) || player.IsAttached()) return;

        Vector3 start = player.transform.position;
        ResetTrip();

        string threadRoute = Plugin.ThreadRoute.Value;
        bool home = Route.Home(Plugin.Destination.Value, out Vector3 spot, out string name);
        _thread = false;
        _threadGoal = false;

        // Thread routes. The closer of the thread's start and home wins when CloserHomeWins is on.
        if (threadRoute != ThreadOff) {
            // Route.Thread fills _trail, its last point being the thread's start; whyNot is logged
            // whether or not the thread is used.
            if (Route.Thread(start, threadRoute == FollowTrail ? Route.JoinTrail : Route.JoinStart, _trail, out string whyNot)) {
                Vector3 fix = _trail[_trail.Count - 1];
                // Example: thread start 120 m away, home 80 m, CloserHomeWins on: home is closer,
                // the trail is dropped and home becomes the target.
                if (home && Plugin.CloserHomeWins.Value && Horizontal(spot - start).magnitude < Horizontal(fix - start).magnitude) {
                    Note(string.Format("Thread start {0:0} m away, {1} {2:0} m: the closer one wins (CloserHomeWins). {3}.", Horizontal(fix - start).magnitude, name, Horizontal(spot - start).magnitude, whyNot));
                    _trail.Clear();
                } else {
                    // With any route but FollowTrail, _thread stays false and the trip heads
                    // straight for the thread's start.
                    _threadGoal = true; _thread = threadRoute == FollowTrail;
                    _target = fix; _targetName = "the start of your thread";
                    Note("Odin's Thread (" + threadRoute + "): " + whyNot + ".");
                }
            } else Note("Not using a thread: " + whyNot + ".");
        }

        if (!_threadGoal) {
            _trail.Clear();
            // No thread and no home: log, show a line and return before anything is set active.
            if (!home) { Note("No destination: Destination is " + Plugin.Destination.Value + ", and there's no bed, last spawn point or world start to fall back on."); Remark(NoHomeLines); return; }
            _target = spot; _targetName = name;
        }

        // For a trail this sums the hops from the start through every trail point; otherwise it is
        // the straight horizontal distance.
        float length = _thread ? TrailLength(start) : Horizontal(_target - start).magnitude;
        if (Horizontal(_target - start).magnitude <= ArriveRadius) { Remark(AlreadyHomeLines); return; }

        Active = true;
        // Saved before Drive starts overriding walk, for Stop to restore.
        _walkBefore = player.GetWalk();
        // A crouching player is stood up first.
        if (player.IsCrouching() && SetCrouch != null) SetCrouch.Invoke(player, new object[] { false });

        _lastLeg = Time.time;
        // Starts the stuck window and recovery baseline at the starting spot.
        _stuckFrom = start; _recoveredAt = start; _stuckCheckAt = Time.time + StuckWindow;
        _swayFailed = false;

        Sway(true);
        Note(string.Format("Off to {0} at {1}, {2:0} m, gait {3}, from {4}.", _targetName, Fmt(_target), length, Plugin.Gait.Value, Fmt(start)));
        if (_thread) Remark(ThreadLines, Distance(length));
        else if (_threadGoal) Remark(StartPointLines, Distance(length));
        else Remark(StartLines, Distance(length), _targetName);
    }

    /// <summary>
    /// Returns at once if no trip is active, so repeated calls are harmless; lines picks the remark
    /// shown.
    /// </summary>
    private void Stop(Player player, string why, string[] lines = null) {
        if (!Active) return;
        Active = false;
        Sway(false);
        if (player != null) {
            player.SetWalk(_walkBefore);
            player.SetRun(false);
            player.SetMoveDir(Vector3.zero);
        }

        Note("Stopped: " + why + ".");
        if (lines != null) Remark(lines);
        ResetTrip();
    }

    /// <summary>
    /// Clears per-trip state; Begin sets the stuck baseline and _lastLeg itself after calling it.
    /// </summary>
    private void ResetTrip() {
        _trail.Clear();
        _trailIndex = 0;
        _path.Clear(); _corner = 0; _havePath = false; _nextPlan = 0; _planTurn = 0; _steer = Vector3.zero;
        _resting = false;
        _fording = false;
        _recovery = Recovery.None; _recoveries = 0; _blockedSince = -1; _detourUntil = 0;
        _danger.Clear(); _noticed.Clear(); _nextNoticedRemark = 0; _nextHurtRemark = 0;
    }

    internal void OnPlayerInput() { Stop(Player.m_localPlayer, "you moved, attacked, blocked, jumped, dodged or crouched", LetGoLines); }

    internal void OnDamaged(HitData hit) {
        if (Plugin.OnDanger.Value == HandBack) { Stop(Player.m_localPlayer, string.Format("you took {0:0.#} damage", hit.GetTotalDamage()), HurtLines); return; }
        Note(string.Format("You took {0:0.#} damage; walking on (OnDanger = KeepWalking).", hit.GetTotalDamage()));
        if (Time.time < _nextHurtRemark) return;
        _nextHurtRemark = Time.time + DangerRemarkEvery;
        Remark(WalkOnHurtLines);
    }

    /// <summary>
    /// Called with the player; does nothing while inactive or paused, and otherwise sets input for
    /// this step.
    /// </summary>
    internal void Drive(Player player) {
        if (!Active || Paused()) return;

        Vector3 pos = player.transform.position;
        Vector3 dir = Steering(pos);

        // The hop is decided first so Blocked can skip the slope test when a jump will clear the
        // obstacle.
        bool hop = dir != Vector3.zero && !_fording && Plugin.JumpObstacles.Value && HopAhead(pos, dir);
        // A back-up is never stopped by the probes, which look along the reversed direction.
        if (dir != Vector3.zero && !_fording && _recovery != Recovery.BackUp && Blocked(player, pos, dir, hop, out string why)) {
            // The log and _planTurn bump are held to once a second, so the first side flips at
            // most once a second while blocked.
            if (Time.time >= _nextBlockedLog) {
                _nextBlockedLog = Time.time + 1;
                _planTurn++; // try the other way next
                Note(why + " ahead at " + Fmt(pos + dir * ProbeAhead) + ": stopping and re-planning.");
            }
            if (_blockedSince < 0) _blockedSince = Time.time;
            // Standing still and forcing a re-plan; a blocked sidestep also ends at once.
            dir = Vector3.zero; _nextPlan = 0;
            if (_recovery == Recovery.Sidestep) _recoveryUntil = 0;
        } else if (dir != Vector3.zero) _blockedSince = -1;
        _steer = dir;

        bool run = false, walk = false;
        // Fording and backing up set neither run nor walk.
        if (!_fording && _recovery != Recovery.BackUp) {
            string gait = Plugin.Gait.Value;
            if (gait == Walk) walk = true;
            else if (gait == Run) run = true;
            else {
                // Example with MixRestBelow at 0.3: stamina falls to 0.25, so walk; keep walking
                // until it is back to 0.95, then run again.
                float max = player.GetMaxStamina();
                // A zero maximum is treated as full stamina.
                float stamina = max > 0 ? player.GetStamina() / max : 1f;
                if (!_resting && stamina < Plugin.MixRestBelow.Value) _resting = true;
                else if (_resting && stamina >= MixFull) _resting = false;
                walk = _resting;
                run = !_resting;
            }
        }

        player.m_autoRun = false;
        player.SetMoveDir(dir);
        // Run is only asked for while there is a direction to move in.
        player.SetRun(run && dir != Vector3.zero);
        player.SetWalk(walk);

        // A Jump recovery jumps once; otherwise a hop ahead triggers one while moving, limited by
        // JumpEvery and ground contact.
        bool jump = _recovery == Recovery.Jump && !_recoveryJumped;
        if (!jump && dir != Vector3.zero) jump = hop;
        if (jump && Time.time >= _nextJump && player.IsOnGround()) {
            _nextJump = Time.time + JumpEvery;
            if (_recovery == Recovery.Jump) _recoveryJumped = true;
            Note("Jump at " + Fmt(pos) + ".");
            player.Jump(false);
        }
    }

    /// <summary>
    /// Ford first, then recovery, then the current corner; zero when no leg remains or the corner
    /// is within 1 cm.
    /// </summary>
    private Vector3 Steering(Vector3 pos) {
        if (_fording) return Horizontal(_ford - pos).normalized;
        if (_recovery != Recovery.None) return _recoveryDir;
        if (!_havePath || _corner >= _path.Count) return Vector3.zero;
        Vector3 d = Horizontal(_path[_corner] - pos);
        // Written as a negated comparison so a NaN distance also gives zero.
        if (!(d.sqrMagnitude > 0.0001f)) return Vector3.zero;
        return d.normalized;
    }

    /// <summary>
    /// Tries each goal in turn and keeps the first acceptable leg; the goals are produced lazily,
    /// so later candidates are never computed once one succeeds.
    /// </summary>
    private void Plan(Player player) {
        _nextPlan = Time.time + ReplanEvery;
        Vector3 pos = player.transform.position;
        Pathfinding pathfinding = Pathfinding.instance;
        if (pathfinding == null) {
            _havePath = false;
            return;
        }

        foreach (Vector3 goal in Goals(pos)) {
            // GetPath writes into _path on each attempt, which is why _path is cleared below when
            // every goal fails.
            if (!pathfinding.GetPath(pos, goal, _path, Pathfinding.AgentType.HumanoidAvoidWater, false, true, false) || _path.Count < 2) continue;
            Vector3 end = _path[_path.Count - 1];
            // A leg that gets almost nowhere is only good enough close to the target.
            if (Horizontal(end - pos).magnitude < 1.5f && Horizontal(_target - pos).magnitude > 4.5f) continue;
            if (SteepClimb(_path, out Vector3 steep)) {
                if (Plugin.DebugLog.Value) Note("Leg to " + Fmt(goal) + " climbs a slope too steep to walk at " + Fmt(steep) + ": trying another.");
                continue;
            }
            _havePath = true;
            // Corner 0 is the start, so steering begins at corner 1.
            _corner = 1;
            _lastLeg = Time.time;
            if (Plugin.DebugLog.Value)
                Note(string.Format("Leg: {0} corners, {1:0.#} m to {2} (asked for {3}), {4:0} m to go.", _path.Count - 1, Horizontal(end - pos).magnitude, Fmt(end), Fmt(goal), Horizontal(_target - pos).magnitude));
            return;
        }

        _path.Clear();
        _havePath = false;
        // A failed trail leg switches to heading straight for the thread's start and re-plans at
        // once.
        if (_thread) {
            _thread = false;
            _nextPlan = 0;
            Note("No leg along the trail from " + Fmt(pos) + ": heading straight for the thread's start instead.");
            return;
        }
        // Flipping the low bit makes Towards try the other side first next time.
        _planTurn++;
        if (Plugin.DebugLog.Value) Note("No leg from " + Fmt(pos) + " yet (the navmesh may still be building here, or every way is steep, wet or a drop).");
    }

    // Samples the ground along the path every SlopeStep and looks for a rise steeper than SlideSlope over SlopeRun.
    private bool SteepClimb(List<Vector3> path, out Vector3 where) {
        where = Vector3.zero;
        // Example: span is 2 / 0.5 = 4 samples; a 3 m segment gives ceil(3 / 0.5) = 6 steps, 7
        // samples on the first segment.
        int span = Mathf.RoundToInt(SlopeRun / SlopeStep);
        List<float> heights = new();
        List<Vector3> points = new();
        for (int i = 1; i < path.Count; i++) {
            Vector3 from = path[i - 1], to = path[i];
            float length = Horizontal(to - from).magnitude;
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / SlopeStep));
            // Later segments start at step 1 so the shared corner is not sampled twice.
            for (int s = i == 1 ? 0 : 1; s <= steps; s++) {
                Vector3 p = Vector3.Lerp(from, to, (float)s / steps);
                points.Add(p);
                heights.Add(GroundAt(p));
            }
        }
        for (int i = span; i < heights.Count; i++) {
            float run = Horizontal(points[i] - points[i - span]).magnitude;
            // Over a run of about 2 m, a rise above 1.56 m flags the leg; the run check skips
            // windows squeezed by sharp turns.
            if (run > SlopeStep && heights[i] - heights[i - span] > SlideSlope * run) {
                where = points[i];
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// With a trail, passed or wet points are skipped, then up to 5 reachable dry points are
    /// offered, farthest ahead first; with none in reach it falls back to Towards the next trail
    /// point.
    /// </summary>
    private IEnumerable<Vector3> Goals(Vector3 from) {
        float leg = Plugin.LegLength.Value;
        if (_thread) {
            // Advancing _trailIndex here persists across plans, so passed points are never offered
            // again.
            while (_trailIndex < _trail.Count - 1 && (Horizontal(_trail[_trailIndex] - from).magnitude < ThreadPassed || Wet(_trail[_trailIndex])))
                _trailIndex++;
            int last = Mathf.Min(_trailIndex + ThreadLookahead, _trail.Count - 1);
            int tried = 0;
            for (int i = last; i >= _trailIndex && tried < 5; i--) {
                if (Horizontal(_trail[i] - from).magnitude > leg || Wet(_trail[i])) continue;
                tried++;
                yield return _trail[i];
            }
            if (tried > 0) yield break;
            foreach (Vector3 p in Towards(from, _trail[_trailIndex], leg)) yield return p;
        } else {
            foreach (Vector3 p in Towards(from, _target, leg)) yield return p;
        }
    }

    /// <summary>
    /// Candidate order: the goal itself if within a leg, then detour turns, straight and ±25/±50
    /// degree turns at full and half reach, then 15 m sideways and 10 m back-diagonals.
    /// </summary>
    private IEnumerable<Vector3> Towards(Vector3 from, Vector3 to, float leg) {
        Vector3 flat = Horizontal(to - from);
        float distance = flat.magnitude;
        bool detour = Time.time < _detourUntil;
        if (distance <= leg && !detour) {
            yield return to;
            // With _planTurn at 0 a reachable goal is the only candidate; after a failure the
            // wider search follows.
            if (_planTurn == 0) yield break;
        }
        // A goal within 1 cm falls back to world forward to keep the rotation defined.
        Vector3 dir = distance > 0.01f ? flat / distance : Vector3.forward;
        // Example: _planTurn 3 is odd, so sign is -1 and each pair such as 25, -25 is tried as -25
        // first.
        int sign = detour ? _detourSign : (_planTurn & 1) == 0 ? 1 : -1;
        if (detour)
            foreach (Vector3 p in Offsets(from, dir, sign, new[] { 60f, -60f, 90f, -90f }, 15f)) yield return p;
        float reach = Mathf.Min(leg, distance);
        foreach (float length in new[] { reach, reach * 0.5f })
            foreach (Vector3 p in Offsets(from, dir, sign, new[] { 0f, 25f, -25f, 50f, -50f }, length)) yield return p;
        foreach (Vector3 p in Offsets(from, dir, sign, new[] { 90f, -90f }, 15f)) yield return p;
        foreach (Vector3 p in Offsets(from, dir, sign, new[] { 135f, -135f }, 10f)) yield return p;
        // During a detour the goal itself comes last, after the side options.
        if (distance <= leg && detour) yield return to;
    }

    /// <summary>
    /// Turns are rotations about the vertical axis; each point is put on the ground by Route.Ground
    /// and wet ones are dropped.
    /// </summary>
    private IEnumerable<Vector3> Offsets(Vector3 from, Vector3 dir, int sign, float[] turns, float length) {
        foreach (float turn in turns) {
            Vector3 p = Route.Ground(from + Quaternion.Euler(0f, turn * sign, 0f) * dir * length);
            if (!Wet(p)) yield return p;
        }
    }

    private void AdvanceCorners(Vector3 pos) {
        if (!_havePath) return;
        while (_corner < _path.Count && Horizontal(_path[_corner] - pos).magnitude < CornerReached) _corner++;
        if (_corner >= _path.Count) _nextPlan = 0;
    }

    /// <summary>
    /// Distance from the segment between the previous and current corner, with the projection
    /// clamped to the segment.
    /// </summary>
    private bool OffPath(Vector3 pos) {
        if (_corner <= 0 || _corner >= _path.Count) return false;
        Vector3 a = Horizontal(_path[_corner - 1]), b = Horizontal(_path[_corner]), p = Horizontal(pos);
        Vector3 seg = b - a;
        float t = seg.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, seg) / seg.sqrMagnitude) : 0;
        // Example: a (0,0), b (10,0), player at (5,3): t is 0.5, nearest point (5,0), 3 m away,
        // more than 2, so off path.
        return (p - (a + seg * t)).magnitude > OffLine;
    }

    private float TrailLength(Vector3 from) {
        float total = 0;
        Vector3 at = from;
        foreach (Vector3 p in _trail) {
            total += Horizontal(p - at).magnitude;
            at = p;
        }
        return total;
    }

    /// <summary>
    /// Three probes in order: slope ahead (skipped when hopping), deep water at ProbeAhead, and a
    /// drop measured from the ground found there.
    /// </summary>
    private bool Blocked(Player player, Vector3 pos, Vector3 dir, bool hop,
        out string what) {
        what = null;

        if (!hop) {
            float slope = GroundAt(pos + dir * SlopeRun + Vector3.up * 0.5f) - GroundAt(pos + Vector3.up * 0.5f);
            // Example: ground 1.8 m higher 2 m ahead exceeds 1.56 and is reported as atan2(1.8,
            // 2), about 42 degrees.
            if (slope > SlideSlope * SlopeRun) { what = string.Format("A slope too steep to walk ({0:0} degrees)", Mathf.Atan2(slope, SlopeRun) * Mathf.Rad2Deg); return true; }
        }

        Vector3 ahead = pos + dir * ProbeAhead;
        float swimDepth = Mathf.Max(0.5f, player.m_swimDepth - SwimMargin);
        if (WaterDepth(ahead, out float floor) > swimDepth) { what = "Deep water"; return true; }

        // floor comes from the water probe ahead, so this is the height of the player above the
        // ground 2.5 m ahead; 5 m lower reads as a 5 m drop.
        if (pos.y - floor > SafeDrop) { what = string.Format("A {0:0.#} m drop", pos.y - floor); return true; }
        return false;
    }

    private float GroundAt(Vector3 p) {
        WaterDepth(p, out float ground);
        return ground;
    }

    // Depth of water over the ground at a point; the ground is the first surface below, or 60 m down if none.
    private float WaterDepth(Vector3 p, out float ground) {
        ground = p.y - 60f;
        // Cast from 6 m above the point for 70 m, reaching 64 m below it.
        if (Physics.Raycast(new Vector3(p.x, p.y + 6f, p.z), Vector3.down, out RaycastHit hit, 70f, _groundMask)) {
            ground = hit.point.y;
            // A roof well above the point: look again from just above it.
            if (ground > p.y + 1.5f && Physics.Raycast(new Vector3(p.x, p.y + 1.2f, p.z), Vector3.down, out RaycastHit lower, 60f, _groundMask))
                ground = lower.point.y;
        }
        // The liquid level is sampled just above the ground; a level below -1000 is taken as none
        // found, and the zone's water level is used when the ground lies more than 0.5 m under it.
        float level = Floating.GetLiquidLevel(new Vector3(p.x, ground + 0.2f, p.z), 1f, LiquidType.All);
        if (level < -1000f && ZoneSystem.instance != null)
            level = ground < ZoneSystem.instance.m_waterLevel - 0.5f ? ZoneSystem.instance.m_waterLevel : level;
        // Depth is never negative; dry ground gives 0.
        return Mathf.Max(0f, level - ground);
    }

    private bool Wet(Vector3 p) {
        Player player = Player.m_localPlayer;
        // With no local player the threshold is 1 m.
        float swimDepth = player != null ? Mathf.Max(0.5f, player.m_swimDepth - SwimMargin) : 1f;
        return WaterDepth(p, out _) > swimDepth;
    }

    // Something knee-high in front, clear at chest height, with a top no higher than MaxHop.
    private bool HopAhead(Vector3 pos, Vector3 dir) {
        if (!Physics.Raycast(pos + Vector3.up * KneeHeight, dir, out RaycastHit hit, ObstacleReach, _solidMask)) return false;
        // A hit face tilted less than about 53 degrees is a ramp to walk, not something to hop.
        if (hit.normal.y > 0.6f) return false;
        if (Physics.Raycast(pos + Vector3.up * ChestHeight, dir, 1.4f, _solidMask)) return false;
        // Casts down from just past the hit point to find the obstacle's top.
        if (!Physics.Raycast(pos + dir * (hit.distance + 0.3f) + Vector3.up * (ChestHeight + 0.2f), Vector3.down, out RaycastHit top, 2.6f, _solidMask)) return false;
        float rise = top.point.y - pos.y;
        // Only rises over 0.3 m and up to MaxHop count.
        return rise > 0.3f && rise <= MaxHop;
    }

    /// <summary>
    /// Searches rings every 3 m out to BankSearch, 16 directions 22.5 degrees apart; the first ring
    /// with any spot under 0.3 m of water wins, taking its highest ground; with none, the trip
    /// target is used.
    /// </summary>
    private Vector3 FindBank(Vector3 pos) {
        for (float radius = 3f; radius <= BankSearch; radius += 3f) {
            Vector3 best = Vector3.zero;
            float bestGround = float.MinValue;
            for (int i = 0; i < 16; i++) {
                Vector3 p = pos + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * radius;
                if (!(WaterDepth(p, out float ground) > 0.3f) && ground > bestGround) {
                    bestGround = ground;
                    best = p;
                }
            }
            if (bestGround > float.MinValue) return best;
        }
        return _target;
    }

    /// <summary>
    /// A radius of 0 or less turns the scan off; enemies within the radius count if alerted, or all
    /// of them while something targets the player.
    /// </summary>
    private static bool EnemiesNear(Player player, List<Character> found) {
        found.Clear();
        float radius = Plugin.EnemyRadius.Value;
        if (radius <= 0f) return false;
        Vector3 pos = player.transform.position;
        bool targeted = player.IsTargeted();
        foreach (Character c in Character.GetAllCharacters()) {
            if (c == null || c == player || c.IsDead() || !BaseAI.IsEnemy(player, c)) continue;
            if (Vector3.Distance(c.transform.position, pos) > radius) continue;
            BaseAI ai = c.GetBaseAI();
            if ((ai != null && ai.IsAlerted()) || targeted) found.Add(c);
        }
        return found.Count > 0;
    }

    private static string Describe(Player player, Character c) {
        return string.Format("{0} {1:0} m away", c.m_name, Vector3.Distance(c.transform.position, player.transform.position));
    }

    /// <summary>
    /// While not steering or without a leg the window restarts, so standing still on purpose is
    /// never taken for stuck.
    /// </summary>
    private void CheckStuck(Player player, Vector3 pos) {
        if (_steer == Vector3.zero || !_havePath) {
            _stuckFrom = pos;
            _stuckCheckAt = Time.time + StuckWindow;
            return;
        }
        if (_recoveries > 0 && Horizontal(pos - _recoveredAt).magnitude > ProgressResets) _recoveries = 0;
        if (Time.time < _stuckCheckAt) return;

        float moved = Horizontal(pos - _stuckFrom).magnitude;
        _stuckFrom = pos;
        _stuckCheckAt = Time.time + StuckWindow;
        // Example: 0.3 m in 3 s is under 0.5, so a recovery starts.
        if (moved >= StuckMinMove) return;

        if (_recoveries >= MaxRecoveries) {
            Stop(player, string.Format("stuck at {0} after {1} tries", Fmt(pos), MaxRecoveries), StuckLines);
            return;
        }
        _recoveries++;
        _recoveredAt = pos;
        _recoveryJumped = false;
        // Alternates the sidestep and detour side on each recovery.
        _sideSign = -_sideSign;
        // A hop ahead starts with Jump; otherwise the first phase is backing up along the reversed
        // heading for 1 s.
        if (Plugin.JumpObstacles.Value && HopAhead(pos, _steer)) {
            _recoveryDir = _steer;
            _recovery = Recovery.Jump;
            _recoveryUntil = Time.time + 0.6f;
        } else {
            _recoveryDir = -_steer;
            _recovery = Recovery.BackUp;
            _recoveryUntil = Time.time + 1f;
        }
        Note(string.Format("Stuck at {0} (moved {1:0.##} m in {2:0} s): recovery {3} of {4}, starting with {5}.", Fmt(pos), moved, StuckWindow, _recoveries, MaxRecoveries, _recovery));
    }

    // Jump, then back up, then sidestep at 45 degrees, then re-plan with a detour.
    private void StepRecovery(Player player) {
        // Jump waits 0.6 s, then backs up 1 s against the original heading.
        if (_recovery == Recovery.Jump && Time.time < _recoveryUntil) return;
        Vector3 dir = _recoveryDir;
        if (_recovery == Recovery.Jump) {
            _recovery = Recovery.BackUp;
            _recoveryDir = -dir;
            _recoveryUntil = Time.time + 1f;
            return;
        }
        if (Time.time < _recoveryUntil) return;
        if (_recovery == Recovery.BackUp) {
            _recovery = Recovery.Sidestep;
            // Reversing the back-up direction gives the original heading, so the sidestep goes 45
            // degrees off it for 1.2 s.
            _recoveryDir = Quaternion.Euler(0f, 45f * _sideSign, 0f) * -dir;
            _recoveryUntil = Time.time + 1.2f;
            return;
        }
        // The last phase ends the recovery: re-plan now on the other side, detour for DetourFor
        // seconds and leave trail-following.
        _recovery = Recovery.None;
        _nextPlan = 0;
        _planTurn++;
        _detourUntil = Time.time + DetourFor;
        _detourSign = _sideSign;
        if (_thread) {
            _thread = false;
            Note("Stuck on the trail: heading straight for the thread's start instead.");
        }
        _stuckFrom = player.transform.position;
        _stuckCheckAt = Time.time + StuckWindow;
    }

    private void Sway(bool want) {
        // Sway is only wanted during an active trip with the option on.
        want = want && Active && Plugin.DrunkCamWhileWalking.Value;
        // Nothing is sent when the state is unchanged, and a failed request is not retried until
        // Begin clears _swayFailed.
        if (want == _swaying || (want && _swayFailed)) return;
        bool done = Route.DrunkCamSway(want, out string detail);
        _swaying = want && done;
        _swayFailed = want && !done;
        // A note is logged on any request, and on a successful release.
        if (want || done)
            Note(done ? "Drunk Cam sway " + (want ? "requested" : "released") + ": " + detail + "." : "No Drunk Cam sway: " + detail + ".");
    }

    private static bool Busy(Player player) {
        return player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.InIntro() || player.IsDebugFlying() || Menu.IsVisible();
    }

    /// <summary>
    /// Typing or a free-flying camera pauses driving and planning without ending the trip.
    /// </summary>
    private static bool Paused() {
        return Typing() || GameCamera.InFreeFly();
    }

    private static bool Typing() {
        if (Chat.instance != null && Chat.instance.HasFocus()) return true;
        return Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsVisible();
    }

    /// <summary>
    /// True only on the frame the main key goes down with every modifier held; an unbound key never
    /// fires.
    /// </summary>
    private static bool Pressed(KeyboardShortcut key) {
        if (key.MainKey == KeyCode.None || !ZInput.GetKeyDown(key.MainKey, false)) return false;
        foreach (KeyCode modifier in key.Modifiers)
            if (!ZInput.GetKey(modifier, false)) return false;
        return true;
    }

    // A random line, not the same as the last one if there is a choice.
    private void Remark(string[] lines, params object[] args) {
        if (!Plugin.Remarks.Value || lines == null || lines.Length == 0) return;
        string line = null;
        // Up to 8 draws to avoid the last line; a list of one line repeats it.
        for (int i = 0; i < 8 && (line == null || line == _lastRemark); i++)
            line = lines[Random.Range(0, lines.Length)];
        _lastRemark = line;
        // Lines are formatted only when arguments are passed.
        _line.Show(args.Length != 0 ? string.Format(line, args) : line);
    }

    /// <summary>
    /// Example: 1234 gives "1.2 km"; 347 rounds to 35 tens, "350 m".
    /// </summary>
    private static string Distance(float metres) {
        if (!(metres < 1000f)) return string.Format("{0:0.0} km", metres / 1000f);
        return string.Format("{0:0} m", Mathf.Round(metres / 10f) * 10f);
    }

    /// <summary>
    /// Drops height so distances and directions are measured on the ground plane.
    /// </summary>
    private static Vector3 Horizontal(Vector3 v) {
        return new Vector3(v.x, 0f, v.z);
    }

    private static string Fmt(Vector3 p) {
        return string.Format("({0:0}, {1:0}, {2:0})", p.x, p.y, p.z);
    }

    /// <summary>
    /// Notes are written only with DebugLog on.
    /// </summary>
    private static void Note(string message) {
        if (Plugin.DebugLog.Value) Plugin.Log.LogInfo(message);
    }
}
