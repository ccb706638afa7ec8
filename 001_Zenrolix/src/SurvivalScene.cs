/*
 * This is the part of the survival scene that turns one body's aim into an action against the
 * rules simulation held in `_sim`. Each action helper measures, along the aim ray, the distance to
 * every kind of target. `ShadeAlong`, `BeastAlong`, `DebrisAlong`, `LooshAlong` and `SagaAlong`
 * each return `float.MaxValue` on a miss. The action takes the smallest distance, and a fixed
 * if-order decides ties. It then asks the simulation to apply the hook, pull or damage, and draws
 * the result with `ShowLine`, `ShowBolt`, `Streak` or `FlashAt`. The returned string is a note for
 * the player, and an empty string means there is nothing to say. `_time` stamps every action.
 * `_lastBlow` carries the duet pairing between the two bodies' strikes, and `_boltTime` keeps the
 * hit flash alive.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenrolix.Rules;
using Ness = Zenrolix.Rules.Zenrolix;

namespace Zenrolix;

/// <summary>The survival scene: it draws the rules' simulation and turns the
/// players' aim into casts, strikes and throws.</summary>
public partial class SurvivalScene : Node3D
{
    /// <summary>
    /// Reach of every bow test, and the length of the bolt drawn when the shot hits nothing.
    /// </summary>
    const float BowRange = 60f;
    float _cageCooldown;
    /// <summary>
    /// Longest gap, in the same units as `_time`, between two different bodies' blows on one shade
    /// for `Duet` to pair them.
    /// </summary>
    const float DuetWindow = 1.2f;
    /// <summary>
    /// Extra wound dealt to the shade when a duet pairs.
    /// </summary>
    const int DuetDamage = 20;
    /// <summary>
    /// Room kind that `InBallroom` and `PrizeOpen` match against `_roomKind`.
    /// </summary>
    const byte BallRoom = 6;
    const float TileHalf = 1.1f;
    const float DanceBeat = 0.8f;
    int _danceStep;
    float _danceClock;
    float _wrongFlash;
    bool _danceSolved;
    Node3D _musicBox;
    Node3D _man;
    Node3D _woman;
    MeshInstance3D _manBody;
    MeshInstance3D _womanBody;
    Skeleton3D _manRig;
    Skeleton3D _womanRig;
    MeshInstance3D _spindle;
    MeshInstance3D _core;
    MeshInstance3D _filament;
    MeshInstance3D _shardsDown;
    MeshInstance3D _boundary;
    MeshInstance3D _keel;
    MeshInstance3D _ghost;
    MeshInstance3D _squareGhost;
    MeshInstance3D _worn;
    MeshInstance3D _wornSquares;
    Node3D _shark;
    AnimationPlayer _sharkMoves;
    MeshInstance3D _hook;
    MeshInstance3D _partnerHook;
    MeshInstance3D _tether;
    MeshInstance3D[] _beads;
    Node3D _riftRoot;
    Node3D _affliction;
    Node3D _isleRoot;
    MultiMeshInstance3D _openMotes;
    MultiMeshInstance3D _shoreMotes;
    MultiMeshInstance3D _ashMotes;
    ShaderMaterial _manMat;
    ShaderMaterial _womanMat;
    float _manHurt;
    float _womanHurt;
    StandardMaterial3D _upMat;
    StandardMaterial3D _wornMat;
    StandardMaterial3D _coreMat;
    Camera3D _camera;
    NetSession _net;
    Color _upAlbedo;
    Label _status;
    Label _story;
    float _time;
    float _frame;
    int _seenHealth;
    float _hurt;
    Vector3 _swimWorld;
    bool _offDeck;
    bool _onDock;
    bool _onIsle;
    float _hop;
    float _flashTime;
    ColorRect _flash;
    float _noteTime;
    float _partnerClock;
    float _hookTime;
    float _partnerHookTime;
    bool _sharkPlaced;
    Vector3 _sharkAt;
    Vector3 _sharkPrev;
    Vector3 _hookA;
    Vector3 _hookB;
    Vector3 _partnerA;
    Vector3 _partnerB;
    OmniLight3D[] _rim;
    float _yaw;
    const int BarCount = 5;
    const float LifelineDelay = 1f;
    const float LifelineReel = 4f;
    const float LifelineMax = 4.5f;
    const float LifelineFar = 80f;
    const float SwimLine = 1.25f;
    const float SwimSpeed = 3f;
    const float SwimAccel = 10f;
    const float SwimDive = 2.8f;
    const float DiveLimit = 40f;
    const float StepUp = 0.4f;
    const float StepDown = 0.4f;
    float _adrift;
    int _slot;
    float _lanceCooldown;
    float _bladeCooldown;
    PanelContainer[] _slots;
    Label[] _slotNames;
    Control _pause;
    Control _cursor;
    Label _keys;
    bool _sheet;
    bool _showBeads;
    float _lookMute;
    const int LedgeTake = 65536;
    bool _wasGone;
    SoundBank _sound;
    bool _heardTear;
    Vector3 _vesselLast;
    float _nessClock;
    const float NessPace = 1.1f;
    const int StartLoosh = 20;
    const float NessEvery = 2.2f;
    const float NessReach = 7f;
    const int NessDamage = 20;
    float _dashKick;
    float _dashFov;
    const float TearReach = 8f;
    const float TearCone = 0.55f;
    const float TearNear = 3.5f;
    Node3D _debrisRoot;
    CanvasLayer _tearLayer;
    ColorRect _tearRect;
    ShaderMaterial _tearMat;
    SubViewport _tearView;
    Camera3D _tearCam;
    SubViewport _backView;
    Camera3D _backCam;
    bool _tearAsked;
    float _tearWait;
    bool _diving;
    const float EmbraceReach = 1.8f;
    const float EmbraceRest = 4f;
    const float NessRush = 4.5f;
    float _manTilt;
    float _womanTilt;
    Moves _manMoves;
    Moves _womanMoves;
    bool _movesMounted;
    int _cueAct;
    int _cueSeq;
    int _nessAct;
    int _nessSeq;
    int _partnerMien;
    int _leadMien;
    /// <summary>
    /// The four mien flags are distinct single bits, so any mix of them fits in one int without
    /// overlap.
    /// </summary>
    const int MienCrouch = 256;
    const int MienAir = 512;
    const int MienTear = 1024;
    const int MienReel = 2048;
    const float WalkClipSpeed = 1.55f;
    const float RunClipSpeed = 4.6f;
    const float CrouchClipSpeed = 2f;
    const float HaulSpeed = 16f;
    MeshInstance3D _carry;
    MeshInstance3D _partnerCarry;
    float _holdTime;
    float _partnerHoldTime;
    float _holdSend;
    Node3D _handR;
    Node3D _handL;
    Node3D _handRig;
    SubViewport _handView;
    Camera3D _handCam;
    MeshInstance3D _palmGlow;
    OmniLight3D _palmLight;
    AnimationPlayer _handMoves;
    float _handOneShot;
    float _castPulse;
    float _firePulse;
    float _handPhase;
    Vector3 _handBob;
    float _emerge;
    float _vowAway;
    ShaderMaterial _skin;
    float _swingPulse;
    string _handQueued;
    Node3D _pinchR;
    Node3D _bowStringTop;
    Node3D _bowStringBottom;
    Node3D _bowArrow;
    Node3D _bowNock;
    Node3D _vowRings;
    const float HookThrow = 24f;
    const float HookLift = 4f;
    const float HookFall = 14f;
    const float HookDrag = 18f;
    const float HookCatch = 1.6f;
    const float HookCatchDebris = 2.6f;
    HookFlight _hookFlight;
    Vector3 _hookAt;
    Vector3 _hookSpeed;
    Node3D _hookHead;
    Node3D _room;
    byte _roomKind;
    Vector2 _hostPos;
    float _hostTime;
    bool _surfaceAsked;
    int _hostLevel;
    Label _vitals;
    Label _bag;
    Label _threat;
    Label _noteLabel;
    Label _whisperLabel;
    Control _whisperPanel;
    Label _hint;
    Label _keyList;
    Label _goal;
    ColorRect _fade;
    ProgressBar _healthBar;
    Control _craft;
    PanelContainer _notePanel;
    PanelContainer _hintPanel;
    int _piece;
    VBoxContainer _pauseMain;
    VBoxContainer _pauseSettings;
    SettingsPanel _settingsPanel;
    const float IsleDrawFar = 1700f;
    const float IsleLightFar = 280f;
    const float GroundInset = 0.05f;
    int _landmarkShift;
    const float ShrineShare = -0.74f;
    StandardMaterial3D _beachMat;
    Tool? _picked;
    Tool? _hovered;
    Control _keep;
    ScrollContainer _keepScroll;
    VBoxContainer _keepRows;
    ScrollContainer _craftScroll;
    VBoxContainer _craftRows;
    float _sheetRefresh;
    const float KeyholeScale = 2.2f;
    Node3D _keyhole;
    Node3D _keyInHand;
    Node3D _keyAtSide;
    Node3D _keyMarker;
    MeshInstance3D _watcherFan;
    MeshInstance3D _watcherPool;
    MeshInstance3D _watcherRing;
    SpotLight3D _watcherSpot;
    ShaderMaterial _watcherMat;
    float _lidOpen;
    bool _unlockedSeen;
    Control _map;
    Control _mapCanvas;
    const float MapReach = 900f;
    /// <summary>
    /// Room kind whose prizes stay shut until `_mirrorSolved` is set.
    /// </summary>
    const byte MirrorRoom = 5;
    const float MirrorReach = 2.2f;
    const float MirrorHit = 0.4f;
    const float HeartHit = 0.6f;
    const float BeamHeight = 1.3f;
    Node3D _heartLock;
    bool _mirrorSolved;
    StandardMaterial3D _beamMat;
    /// <summary>
    /// A 0.05 interval works out to twenty sends per second.
    /// </summary>
    const float SnapshotInterval = 0.05f;
    /// <summary>
    /// One thirtieth works out to thirty sends per second.
    /// </summary>
    const float SteerInterval = 1f / 30f;
    const float ThrustStale = 0.3f;
    bool _hosting;
    float _sendClock;
    bool _partnerOff;
    Vector3 _partnerV;
    float _partnerYaw;
    Vector3 _remoteThrust;
    bool _leadOff;
    Vector3 _leadV;
    float _leadYaw;
    int _snapshots;
    float _smokeClock;
    bool _smokeActed;
    int _actsServed;
    int _told;
    bool _smokeSetUp;
    bool _smokeDove;
    bool _smokeWasInside;
    bool _smokeTorn;
    int _playFaults;
    float _demoClock;
    bool _demoHold;
    const float PortalAimRange = 40f;
    const float PanelHalfWidth = 0.65f;
    const float PanelHalfHeight = 1f;
    int _nextDoor;
    float _doorRest;
    Node3D _sagaRoot;
    Node3D _bossNode;
    BossKind _bossShown;
    StandardMaterial3D _orbMat;
    PanelContainer _bossBar;
    Label _bossName;
    ProgressBar _bossHealth;
    Label _bossHint;
    Label _chapterCard;
    float _chapterCardTime;
    int _drawnSeen;
    MeshInstance3D _haloMan;
    MeshInstance3D _haloWoman;
    Node3D _wingsMan;
    Node3D _wingsWoman;
    float _wingFlap;
    const float PylonHit = 0.75f;
    Label _waypoint;
    const float LockRing = 9f;
    float _haze;
    const float PartingFar = 600f;
    float _tornHold;
    Vector3 _tornAt;
    Vector3? _tornPending;
    const float BondReach = 6f;
    const float BondDamage = 1.25f;
    const float BondEvery = 3f;
    float _bondClock;
    Node3D _sky;
    MeshInstance3D _longing;
    MeshInstance3D _slamRing;
    bool _slamWas;
    public const string RunSave = "user://vessel.save";
    const float AutosaveInterval = 120f;
    float _autosave;
    Control _ending;
    Node3D _stationRoot;
    MeshInstance3D _stationGhost;
    Node3D _shadeRoot;
    MeshInstance3D _bolt;
    MeshInstance3D _boltFlash;
    Vector3 _boltA;
    Vector3 _boltB;
    float _boltTime;
    PackedScene _shadeModel;
    /// <summary>
    /// Static, so a single cage material and a single ward material are shared by every instance of
    /// this scene.
    /// </summary>
    static ShaderMaterial _cageMat;
    static ShaderMaterial _wardMat;
    /// <summary>
    /// Additive, unshaded rim glow. The rim term is `(1 - clamp(N·V))^2.5`. A surface facing the
    /// camera gives 0 and shows nothing. A surface seen edge-on gives 1 and glows at `tint * 1.6`.
    /// </summary>
    const string WardShader = "shader_type spatial;\r\n"
        + "render_mode unshaded, blend_add, cull_back, depth_draw_never;\r\n"
        + "uniform vec3 tint = vec3(1.0, 0.78, 0.32);\r\n"
        + "void fragment() {\r\n"
        + "    float rim = pow(1.0 - clamp(dot(NORMAL, VIEW), 0.0, 1.0), 2.5);\r\n"
        + "    ALBEDO = tint * rim * 1.6;\r\n"
        + "}";
    int _seenWaves = -1;
    Ness.Mood _seenMood;
    const float HeartHeight = 3.4f;
    const float PillarTop = 2.8500001f;
    Node3D _vesselHeart;
    MeshInstance3D _heartPillar;
    float _ringSettle;
    const float WhisperAfter = 18f;
    const float WhisperRest = 150f;
    const float WhisperLine = 4.2f;
    float _togetherFor;
    float _whisperClock;
    BossKind _bossWatched;
    ShaderMaterial _aetherMat;
    float _underAether;

    /// <summary>Pulls for the partner toward the nearest ether spark near her;
    /// true when the pull brings in ether.</summary>
    bool PartnerDraw()
    {
        // The pull starts at the woman's own position, so only sparks near her count, not the
        // local player's aim.
        var h = _woman.GlobalPosition;
        // Both lookups must succeed. With no ether cell in grapple range, or no spark at that cell
        // at `_time`, nothing is pulled and no line is drawn.
        if (!_sea.NearestEther(h.X, h.Y, h.Z, EtherSea.GrappleRange, _time, out int sparkCell, out float ethGap))
            return false;
        if (!_sea.SparkAt(sparkCell, _time, out float ex, out float ey, out float ez))
            return false;
        // The direction is the raw offset from her to the spark, not a unit vector. No body is
        // passed, and the flag is true here, where the player's own pull in `Suck` passes false.
        var haul = Tether.Pull(_sim, _sea, _loosh, h.X, h.Y, h.Z, ex - h.X, ey - h.Y, ez - h.Z, _time, null, true);
        if (!haul.Any) return false;
        (_partnerA, _partnerB, _partnerHookTime) = (h, new Vector3(haul.X, haul.Y, haul.Z), 0.4f);
        // A haul of only loosh or ash still draws the line but returns false. Only ether counts as
        // success.
        return haul.Ether > 0;
    }

    /// <summary>Casts the tether along the aim and takes the nearest thing on it.</summary>
    string Suck(VoidSurvival.Body body, Vector3 hand, Vector3 dir)
    {
        // Taking hold lets go of whatever was on for you.
        LetGo(body);
        // Take the nearest thing: a washed piece, the ether, or the loosh.
        float debrisAt = DebrisAlong(hand, dir);
        // Starts at the miss sentinel, so a failed aim can never win the `Min` below.
        float etherAt = float.MaxValue;
        if (_sea.TryAim(hand.X, hand.Y, hand.Z, dir.X, dir.Y, dir.Z, _time, out _, out float sucked))
            etherAt = sucked;
        float loosh = LooshAlong(hand, dir);
        // Ether and loosh are folded into one pull distance. The pull itself is handed to
        // `Tether.Pull` below, which does its own choosing.
        float pullAt = Mathf.Min(etherAt, loosh);
        // Debris wins ties. With driftwood at 10 and ether at 10, `debrisAt` equals `better`, and
        // the hook branch runs first.
        float better = Mathf.Min(debrisAt, pullAt);
        // Every test missed. Before reporting an empty line, it checks whether something the
        // tether cannot take was in the way.
        if (better == float.MaxValue)
        {
            // A shade or the beast on the line: the tether can't take either.
            float blocked = Mathf.Min(ShadeAlong(hand, dir, 28f), BeastAlong(hand, dir, 28f, out _));
            if (blocked < float.MaxValue)
            {
                // A short-lived line, drawn only to the blocker, with the loosh tint off.
                ShowLine(body.Id, hand, hand + dir * blocked, false, 0.25f);
                return "the tether slides off it. only the lance can hurt it";
            }
            return "nothing on the line";
        }
        if (better == debrisAt)
        {
            // A washed piece: hook it, and hold on if it is being reeled to this body.
            _sim.Debris.TryHook(_sim, body, hand.X, hand.Y, hand.Z, dir.X, dir.Y, dir.Z, out float far, out string hookNote);
            ShowLine(body.Id, hand, hand + dir * far, false, 0.3f);
            // After the hook, any piece now reeling toward this body is held. Only the first one
            // found is taken, and its note tells the player to keep holding.
            foreach (var p in _sim.Debris.All)
                if (p.State == DebrisState.Reeling && p.ReelBy == body.Id)
                {
                    HoldDebris(body, p.Id);
                    return hookNote + ". hold on to draw it in";
                }
            return hookNote;
        }
        // The same call as the partner's pull, but with this body and the flag set to false.
        var haul = Tether.Pull(_sim, _sea, _loosh, hand.X, hand.Y, hand.Z, dir.X, dir.Y, dir.Z, _time, body, false);
        if (!haul.Any) return "nothing on the line";
        // The line is tinted when the haul includes loosh.
        ShowLine(body.Id, hand, new Vector3(haul.X, haul.Y, haul.Z), haul.Loosh > 0, 0.3f);
        HoldHaul(body, haul);
        // An empty note, since `HoldHaul` takes over what the haul brings.
        return "";
    }

    /// <summary>The lance thrust along the aim.</summary>
    string Thrust(VoidSurvival.Body body, Vector3 hand, Vector3 dir)
    {
        // Zero or less from the simulation means no lance is held, and no hand animation plays.
        int damage = _sim.LanceThrust;
        if (damage <= 0) return "no lance";
        // A bonded body hits harder.
        damage = Bonded(body, damage);
        float shadeAt = ShadeAlong(hand, dir, 5f);
        // The beast is reached a little further than a shade.
        float beastAt = BeastAlong(hand, dir, 6.5f, out var beastSpot);
        // Boss parts are tested at the same five units as shades.
        float bossAt = SagaAlong(hand, dir, 5f, out var bossKind, out int bossSlot, out var bossSpot);
        // Whichever comes first on the line.
        float better = Mathf.Min(shadeAt, Mathf.Min(beastAt, bossAt));
        // The strike animation plays only for the local body, and plays on a miss too.
        if (body.Id == _myId) HandsFire();
        // A miss draws no flash and gives no note.
        if (better == float.MaxValue) return "";
        // On equal distances a shade beats a boss, and a boss beats the beast, because of the
        // order of these tests.
        if (better == shadeAt)
        {
            // Shades live in deck space, so the hand and the aim are converted before the
            // simulation strikes.
            var q = ToDeckSpace(hand);
            var d = ToDeckDir(dir);
            // At lance level 3 and above the line strike is used. That path never calls `Duet`.
            if (_sim.LanceLevel >= 3)
                _sim.Shades.StrikeLine(q.X, q.Y, q.Z, d.X, d.Y, d.Z, 5f, damage, out _);
            else
            {
                _sim.Shades.TryStrike(q.X, q.Y, q.Z, d.X, d.Y, d.Z, 5f, out _, out int struck, damage);
                // Struck together: the duet.
                var note = Duet(body.Id, struck, hand + dir * shadeAt);
                // A paired duet returns its own note before `FlashAt` runs. `Duet` has already
                // raised a heart at the hit.
                if (note.Length > 0) return note;
            }
            FlashAt(hand + dir * shadeAt);
            return _sim.Shades.LastStrike;
        }
        if (better == bossAt)
        {
            FlashAt(bossSpot);
            return StrikeSaga(bossKind, bossSlot, damage);
        }
        FlashAt(beastSpot);
        return WoundSluggle(damage);
    }


    /// <summary>Fires the bow: it spends the arrow first, then hits the nearest
    /// shade, boss or beast on the line.</summary>
    string FireBow(VoidSurvival.Body body, Vector3 hand, Vector3 dir)
    {
        // The arrow is spent before any aim test, so a shot that hits nothing still uses one up. A
        // refusal note comes back unchanged.
        if (!_sim.TryFireBow(out int damage, out string refused)) return refused;
        damage = Bonded(body, damage);
        float shadeAt = ShadeAlong(hand, dir, BowRange);
        float beastAt = BeastAlong(hand, dir, BowRange, out var beastSpot);
        float bossAt = SagaAlong(hand, dir, BowRange, out var bossKind, out int bossSlot, out var bossSpot);
        float better = Mathf.Min(shadeAt, Mathf.Min(beastAt, bossAt));
        // On a miss the bolt is still drawn to full bow range.
        if (better == float.MaxValue)
        {
            ShowBolt(body.Id, hand, hand + dir * BowRange);
            return "";
        }
        if (better == shadeAt)
        {
            var q = ToDeckSpace(hand);
            var d = ToDeckDir(dir);
            _sim.Shades.TryStrike(q.X, q.Y, q.Z, d.X, d.Y, d.Z, BowRange, out float along, out int struck, damage);
            // along is where the rules placed the hit, so the bolt ends on the struck shade rather
            // than the scene's estimate.
            ShowBolt(body.Id, hand, hand + dir * along);
            var note = Duet(body.Id, struck, hand + dir * along);
            // A duet note takes priority over the simulation's last strike text.
            return note.Length > 0 ? note : _sim.Shades.LastStrike;
        }
        if (better == bossAt)
        {
            ShowBolt(body.Id, hand, bossSpot);
            return StrikeSaga(bossKind, bossSlot, damage);
        }
        ShowBolt(body.Id, hand, beastSpot);
        return WoundSluggle(damage);
    }

    /// <summary>Throws the vow: a chain that jumps between shades, or a straight
    /// strike at a boss or the beast. The upgraded vow hits harder and jumps further.</summary>
    string ThrowVow(VoidSurvival.Body body, Vector3 hand, Vector3 dir)
    {
        // Without the crafted vow, the note says where to make it.
        if (!_sim.HasTool(Tool.Vow)) return "make the vow at the workbench";
        // Only vow level 2 counts as upgraded. With a base of 30 against 20, both then go through
        // `Bonded`.
        bool tesseract = _sim.VowLevel == 2;
        int damage = Bonded(body, tesseract ? 30 : 20);
        // The vow's reach is 16 metres.
        float range = 16f;
        // All of the vow's streaks start 1.5 ahead of the hand in world space, despite the name,
        // so they do not begin inside the view.
        var deckEnd = hand + dir * 1.5f;
        float shadeAt = ShadeAlong(hand, dir, range);
        float beastAt = BeastAlong(hand, dir, range, out var beastSpot);
        float bossAt = SagaAlong(hand, dir, range, out var bossKind, out int bossSlot, out var bossSpot);
        float better = Mathf.Min(shadeAt, Mathf.Min(beastAt, bossAt));
        if (better == float.MaxValue)
        {
            // A miss streaks out to full range and back.
            Streak(deckEnd, hand + dir * range, true);
            return "";
        }
        if (better == shadeAt)
        {
            var q = ToDeckSpace(hand);
            var d = ToDeckDir(dir);
            // The upgraded vow passes 3 and 8 to `Chain`, where the plain one passes 2 and 6. The
            // hops come back as deck-space points.
            var burst = _sim.Shades.Chain(q.X, q.Y, q.Z, d.X, d.Y, d.Z, range, damage, tesseract ? 3 : 2, tesseract ? 8f : 6f);
            var prev = deckEnd;
            // Each hop is drawn from the previous point, converted back to the world with
            // `DeckPoint`, and flashed.
            foreach (var (x, y, z) in burst)
            {
                var spot = DeckPoint(x, y, z);
                Streak(prev, spot, false);
                FlashAt(spot);
                prev = spot;
            }
            // The last streak returns to the start, closing the loop. If `Chain` returned no
            // points, this is one streak from the start to itself.
            Streak(prev, deckEnd, false);
            return _sim.Shades.LastStrike;
        }
        if (better == bossAt)
        {
            Streak(deckEnd, bossSpot, true);
            FlashAt(bossSpot);
            return StrikeSaga(bossKind, bossSlot, damage);
        }
        Streak(deckEnd, beastSpot, true);
        FlashAt(beastSpot);
        return WoundSluggle(damage);
    }

    /// <summary>Drops a tesseract cage where the aim meets a shade, or twenty
    /// metres out.</summary>
    string ThrowCage(Vector3 hand, Vector3 dir)
    {
        if (!_sim.HasTool(Tool.Cage)) return "make the tesseract cage at the workbench";
        // `ShadeAlong` returns the sentinel on a miss, so the `Min` caps the drop at 20. A shade
        // at 7 puts the cage at 7, and no shade puts it at 20.
        float range = Mathf.Min(ShadeAlong(hand, dir, 20f), 20f);
        var spot = hand + dir * range;
        // The cage is placed in deck space, like every other shade call.
        var p = ToDeckSpace(spot);
        _sim.Shades.Cage(p.X, p.Y, p.Z, 4f, 3f);
        Streak(hand + dir * 1.5f, spot, false);
        FlashAt(spot);
        return _sim.Shades.LastStrike;
    }

    /// <summary>
    /// With `andBack` set, a second streak runs the same segment in reverse, so the throw reads as
    /// going out and returning.
    /// </summary>
    void Streak(Vector3 from, Vector3 to, bool andBack)
    {
        AddStreak(from, to);
        if (andBack) AddStreak(to, from);
    }

    /// <summary>The duet: the second body's blow on the same shade within the
    /// window deals extra, once per pairing.</summary>
    string Duet(int who, int shade, Vector3 at)
    {
        // A shade id of 0 is treated as no shade struck, and nothing is recorded.
        if (shade == 0) return "";
        // Pairing needs an earlier blow on this shade by the other body within the window. For
        // example, A strikes at 10.0 and B at 11.0, a gap of 1.0, which is within 1.2 and pairs. B
        // at 11.3 would not.
        bool paired = _lastBlow.TryGetValue(shade, out var before)
            && before.Who != who && _time - before.At <= DuetWindow;
        // Every blow overwrites the entry, so the most recent striker and time are what the next
        // blow is compared against.
        _lastBlow[shade] = (who, _time);
        // Past 64 entries the whole table is dropped, and any pairing still waiting is lost with
        // it.
        if (_lastBlow.Count > 64) _lastBlow.Clear();
        // When the extra wound is refused, the fresh entry from this blow stays, so a later blow
        // by the other body can still pair.
        if (!paired || !_sim.Shades.WoundById(shade, DuetDamage)) return "";
        // Removing the entry means a paired shade needs two new blows to pair again, which makes
        // the bonus once per pairing.
        _lastBlow.Remove(shade);
        RiseHeart(at);
        return $"duet! the two of you strike as one (+{DuetDamage})";
    }

    /// <summary>Wounds the beast: it comes apart, flees when torn, or the note
    /// tells how many wounds are left to drive it off.</summary>
    string WoundSluggle(int damage)
    {
        // A positive scale count means this wound finished the beast.
        int scales = _sim.WoundZenrolix(damage);
        if (scales > 0) return $"sluggle comes apart. {scales} scales";
        if (_sim.Beast.Current == Ness.Mood.Recoiling)
            return "sluggle shrieks and flies off. a scale falls to the deck";
        // Clamped at zero so the note never counts below none. If the threshold were 5 with 3
        // wounds taken, it would say 2 more.
        int left = Mathf.Max(0, Ness.EncounterWound - _sim.Beast.EncounterWounds);
        return $"hit sluggle    {left} more drives it off";
    }

    void FlashAt(Vector3 at)
    {
        _boltFlash.GlobalPosition = at;
        _boltFlash.Visible = true;
        // `Max` lets a flash already running for longer keep its time, while a new one gets at
        // least 0.08.
        _boltTime = Mathf.Max(_boltTime, 0.08f);
    }

    /// <summary>The nearest shade on the line, measured in deck space.</summary>
    float ShadeAlong(Vector3 hand, Vector3 dir, float range)
    {
        // The test runs in deck space, so shades are compared where the simulation keeps them.
        var from = ToDeckSpace(hand);
        dir = ToDeckDir(dir);
        float hit = float.MaxValue;
        foreach (var s in _sim.Shades.All)
        {
            var w = new Vector3(s.X, s.Y, s.Z) - from;
            // `t` is how far along the aim the shade's nearest approach lies, and
            // `w.LengthSquared() - t*t` is the squared sideways miss. For example, a shade 4 ahead
            // and 0.5 aside gives 16.25 - 16 = 0.25, which is within 0.64, so it is hit at 4.
            float t = w.Dot(dir);
            // Shades nearer than 0.3, past the range, or no nearer than the best so far are
            // skipped, so the loop keeps the nearest hit.
            if (t < 0.3f || t > range || t >= hit || w.LengthSquared() - t * t > 0.8f * 0.8f) // radius 0.8
                continue;
            hit = t;
        }
        return hit;
    }

    /// <summary>The nearest point of the beast on the line.</summary>
    float BeastAlong(Vector3 hand, Vector3 dir, float range, out Vector3 at)
    {
        // Set first, so `at` is always assigned, even when the beast is absent or missed.
        at = _sharkAt;
        if (!_sim.Beast.Present) return float.MaxValue;
        float hit = float.MaxValue;
        // Test both the shark's root and a point along its body.
        var mass = _shark.ToGlobal(new Vector3(0, 3.5f, -3.4f));
        foreach (var center in new[]{_sharkAt + Vector3.Up * 0.8f, mass})
        {
            var w = center - hand;
            float t = w.Dot(dir);
            // The beast is hit within 2.4 of either point, from 0.8 out. The nearer point wins,
            // and `at` becomes that point.
            if (t < 0.8f || t > range || t >= hit || (w.LengthSquared() - t * t) > 5.76f) // radius 2.4
                continue;
            hit = t;
            at = center;
        }
        return hit;
    }

    /// <summary>The nearest drifting driftwood on the line.</summary>
    float DebrisAlong(Vector3 hand, Vector3 dir)
    {
        // The hook's reach grows with the simulation's debris reach. A factor of 1.5 would give
        // 48.
        float reach = 32f * _sim.DebrisReach;
        float hit = float.MaxValue;
        foreach (var p in _sim.Debris.All)
        {
            // Only freely drifting pieces can be hooked. Pieces already reeling or in any other
            // state are passed over.
            if (p.State != DebrisState.Drifting) continue;
            // Unlike `ShadeAlong`, this compares directly against the hand, without converting to
            // deck space.
            var w = new Vector3(p.X, p.Y, p.Z) - hand;
            float t = w.Dot(dir);
            // Pieces are hit within 2.2 of the line and from 1 out.
            if (t < 1f || t > reach || t >= hit || w.LengthSquared() - t * t > 4.84f) continue;
            hit = t;
        }
        return hit;
    }

    /// <summary>The nearest loosh fountain down the gaze line.</summary>
    float LooshAlong(Vector3 hand, Vector3 dir)
    {
        float hit = float.MaxValue;
        foreach (var r in _rifts)
        {
            var w = new Vector3(r.X, r.Y, r.Z) - hand;
            float t = w.Dot(dir);
            // The same 2.4 radius as the beast, with a reach of 28 that matches the blocked check
            // in `Suck`.
            if (t < 0.8f || t > 28f || t >= hit || w.LengthSquared() - t * t > 5.76f) continue;
            hit = t;
        }
        return hit;
    }

    /// <summary>
    /// Joins what a haul holds, separated by four spaces. For example, 3 loosh with ash gives "3
    /// loosh    ash". An empty haul gives an empty string.
    /// </summary>
    static string HaulNote(Tether.Haul haul)
    {
        string s = "";
        if (haul.Loosh > 0) s = $"{haul.Loosh} loosh";
        // Ether and ash are named without a count, while loosh shows its amount.
        if (haul.Ether > 0) s = s.Length == 0 ? "ether" : s + "    ether";
        if (haul.Ash > 0) s = s.Length == 0 ? "ash" : s + "    ash";
        return s;
    }

    /// <summary>The hand's place: chest height above the feet. The aim tests run
    /// off this rather than off the feet.</summary>
    Vector3 Hand() => Feet() + Vector3.Up * 1.35f;

    /// <summary>
    /// True only while a room node is loaded and its kind is the ballroom's.
    /// </summary>
    bool InBallroom => _room != null && _roomKind == BallRoom;

    /// <summary>A shut trap's prizes draw as shadow until the trap is solved.</summary>
    bool PrizeOpen => _roomKind switch
    {
        MirrorRoom => _mirrorSolved,
        BallRoom => _danceSolved,
        _ => true,
    };
}
