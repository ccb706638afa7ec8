using Zenrolix.Rules;
using Godot;
using System;
using System.Linq;

// SurvivalScene.cs: the island with a horizon. No seed, no three
// genera, no node graph: one truth answers the eye and the foot, and
// nearby cells arrive as generated terrain. The partner is a second
// body with a position that comes over the link; see NetSession for
// why that transport is wrong for what comes next. Host authority:
// whoever hosts is the one who explores, because there is only one
// seed and only the host knows which part of it this island is.

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    /// <summary>
    /// Exported, so Godot serialises this field with the node and restores it on reload; renaming
    /// it detaches any value already saved under the old name.
    /// </summary>
    [Export] private float _cageReady = 0;
    // The morph prisms have two standing poses. The left turn is a
    // dance: four poses around the candles on the floor, a clock to
    // find them, and a circle that is a flame gone wrong. Standing
    // where a candle says is the whole of what happens each time;
    // leaving and coming back resets it, because a climb you could
    // skip was not a climb.
    [Export] private int _danceStep = 0, _onTile = -1;
    /// <summary>
    /// Exported alongside the dance step so that a reload resumes the dance clock and the
    /// wrong-flash fade where they stood, rather than restarting them.
    /// </summary>
    [Export] private float _danceClock = 0, _wrongFlash = 0;
    /// <summary>
    /// Exported, so a solved dance stays solved across a reload.
    /// </summary>
    [Export] private bool _danceSolved = false;
    private Node3D _musicBox;
    private Node3D _man, _woman;
    private MeshInstance3D _manBody, _womanBody;
    // The two figures carry bones their ordinary posing never moves:
    // the torso that tilts is spine01, one under hips, so bowing a
    // figure at the middle is one rotation, not two. The rigs are
    // reached by index rather than by name because a rig's names are
    // its author's business and this file guessed at them.
    private Skeleton3D _manRig, _womanRig;
    private MeshInstance3D _spindle, _core, _filament, _shardsDown, _boundary, _keel;
    private MeshInstance3D _ghost;
    // The square inside the span is a second surface over the same
    // bridge, seen through the same wrong-coloured glass. It is staged,
    // not lifted: the torus rings, which are the spans, rise first, and
    // where the square belongs the two bear the living span together.
    private MeshInstance3D _squareGhost;
    private MeshInstance3D _worn;
    // The plane the old marking names, worn flat. Drawn only while the
    // overlay is up, like _ghost: you clear a square by walking over it.
    private MeshInstance3D _wornSquares;
    private Node3D _shark;
    // The shark's moves, authored in the scene. It holds still facing
    // the keep until the player breaks through it; what it `does' at
    // the gate then is the animation playing, not a reach written here.
    private AnimationPlayer _sharkMoves;
    // The two hook spires. Each arms hard, and you can only haul away
    // from one of them per pass: that tether is what tells the two of
    // you apart, because both of you can stand at it.
    private MeshInstance3D _hook, _partnerHook;
    // The line each spire holds up toward the sky, fading upward: a
    // wisp gathering somewhere over you, win or lose. Leading's breath
    // is cyan, following's mauve; they are never show at once.
    private MeshInstance3D _tether;
    // The Threaded Way: eight beads on the long path, descending one
    // claim at a time, and where the seventh waits the sky tears. The
    // mechanism is Zenrolix.Rules; this is its staging and the break.
    private MeshInstance3D[] _beads = Array.Empty<MeshInstance3D>();
    private Node3D _riftRoot;        // rest height findings sit on
    // The Affliction api, W6: the one between the ways. Quiet while
    // the threads hold; it lifts out of the pools when they slack.
    private Node3D _affliction;
    // The Origami isle, rising at the body's behest. It has no seed in
    // it: Zenrolix.ZoneGen lays the paper and the voids, and the house
    // neither knows nor asks. Freed at home, exactly like the honey.
    private Node3D _isleRoot;
    // Oct/Nov leftovers, kept a door cycle for reference: the honey
    // island, the lavender field and the music box. The bite and the
    // dance both forfeit to the sea; the instruments retire rather
    // than being torn off, and the flowers stop growing because there
    // is no flower calling them.
    private MultiMeshInstance3D _openMotes, _shoreMotes, _ashMotes;
    // The bodies' own shader materials, read back off the meshes
    // authored in the scene (Woman has a duplicated one; Man's is
    // shared with the skeleton and the vow figure, the board's finding)
    // and carried with each figure for the knight's dash. Writing the
    // shader's point once moves what is drawn: the shader already takes
    // a correction there. _manHurt/_womanHurt are the clocks the same
    // wear was set with, carried and paid back by the act.
    private ShaderMaterial _manMat, _womanMat;
    private float _manHurt = 0, _womanHurt = 0;
    private int _leadSeen = 0, _partnerSeen = 0;
    // The player's surfaces in the house, unchanged in 2D since wave
    // N+4: the isle's view is still a ViewportTexture laid on quads,
    // and the 2D work lives in the refuge route instead.
    // The surface's erosion clock, kept so a dash can hold it still:
    // the surface dies past 0.15s and the room crystallises in its place.
    private StandardMaterial3D _upMat, _wornMat, _coreMat;
    private Camera3D _camera;
    /// <summary>
    /// Created with the scene instead of on demand, so this reference is never null, even before
    /// any connection is made.
    /// </summary>
    private NetSession _net = new NetSession();
    private Color _upAlbedo;
    private Label _status, _story;
    private float _time = 0, _frame = 0;
    private int _seenHealth = -1;
    private float _hurt = 0; // eased wear for the harm to land like the fall
    private int _builtStamp = -1; // the seed layout the instances were last built for
    private Vector3 _swimWorld;
    // Whether the feet are off the one bridge: over the hook's water
    // in the second life. Kept because the surface moves the walking
    // and the view falls with it until they come back on.
    private bool _offDeck = false;
    // Whether the feet are on the floor landscape rather than the deck:
    // over the docks plank land. The floor walks there like the deck;
    // undercutting the plank makes the walker fall into the else-water.
    private bool _onDock = false;
    // The Isles pass's line: the keep's strand. The body lifts out of
    // the south water there, its own wide-foot floor carries the walk
    // between the plank lip and the wall, and the surface follows its
    // own eased crossing rather than stepping with the feet.
    private bool _onIsle = false;
    private float _hop = 0; // air time of the walk's bob while on the shingle
    // Flash and note. Step wraps fire the flash over the player view;
    // gated doors and the Circle comedown post notes. One-shot cues
    // yield to a pinned (hint) note: the cues do not clobber a prompt.
    private float _flashTime = 0;
    private ColorRect _flash;
    // The moving-room pass: the gate logic and the chainbreaker phase
    // machine are Zenrolix.Rules; this is the staging and the bar.
    private string _note;
    private float _noteTime = 0; // <0 = single cue; >0 = a hint; 0 = none
    private float _partnerClock = 0;
    private float _hookTime = 0;
    private float _partnerHookTime = 0;
    private bool _sharkPlaced = false;
    private Vector3 _sharkAt, _sharkPrev;
    private Vector3 _hookA, _hookB;           // the two pleas: circles, never spheres
    private Vector3 _partnerA, _partnerB;
    /// <summary>
    /// Four entries: whatever cycles through these by wave has to wrap its index modulo the length,
    /// so wave 4 comes back to the first point. Every point sits at y = 0.30.
    /// </summary>
    private Vector3[] _rim = new Vector3[] { // outside the wall, cycled by wave
        new(44f, 0.30f, -40f),
        new(-50f, 0.30f, 38f),
        new(38f, 0.30f, 52f),
        new(-56f, 0.30f, -46f),
    };
    private float _yaw, _pitch, _adrift = 0;
    /// <summary>
    /// Indexes _slots and _slotNames together, so its valid range is 0 to 11 while both arrays hold
    /// twelve entries.
    /// </summary>
    private int _slot = 0;
    // Leading's cast has two halves with two described gaps: the lance
    // one second after a throw in any direction, the blade a beat after
    // a swing. Each is a per-event clock, independent of the other.
    private float _lanceCooldown = 0, _bladeCooldown = 0;
    // The keepable set's columns and names. Two duplicate-subscripts in
    // one initializer were one over their own bracket (the board's
    // limit), so the pairs live in two simple initializers instead.
    // Index 7 is meat, and that index is a contract with SouthScene.
    private InvSlot[] _slots = {
        InvSlot.Shine, InvSlot.Honey, InvSlot.Wood, InvSlot.Clover,
        InvSlot.Lavender, InvSlot.Heart, InvSlot.BearPart, InvSlot.Meat,
        InvSlot.Plank,
        InvSlot.CableTie,
        InvSlot.MendedHeart,
        InvSlot.Tablet,
    };
    /// <summary>
    /// Kept parallel to _slots, with the same count and order: entry i names _slots[i], so Shine is
    /// "Sunstone (midday)" and Meat at index 7 is "Meat". Adding, removing or reordering a slot
    /// means editing both arrays in step, or every later label shifts by one.
    /// </summary>
    private string[] _slotNames = {
        "Sunstone (midday)", "Honey", "Wood", "Four-Leaf Clover", "Lavender",
        "Hidden Heart", "Bear Part", "Meat", "Plank", "Cable Tie",
        "Mended Heart", "Field Tablet",
    };
    private Control _pause, _cursor;
    private Label _keys;
    // The player's character sheet: every carried thing and what goes
    // with it, the way forward (the current goal and the book's four
    // pillars), and the half-real options block. Tab opens it while
    // playing; Esc closes it first. This whole surface always sits on
    // top: the refuge's reading sheet is a surface of its own now, not
    // a tab of this one.
    private bool _sheet = false;
    private bool _showBeads = true; // F7: the colour rule flips at the middle plane
    private float _lookMute = 0;    // air mutes the look: post-swim, post-teleport
    private int _myId = 0;           // the drift and the wake, across the wire
    private bool _wasGone = false;   // the shutter seam, as the house does it
    // The authored sounds: ad-hoc audio above, the board's term back
    // at it. Owned by the node and freed beside LoreBook.
    private SoundBank _sound = new SoundBank();
    // The carrier's completion cues: what the finding pays itself.
    private int _heardStuff = 0;            // stuff last cued to
    private int _heardSections = 0;         // sections the carrier had distinguished
    private bool _heardTear = false;        // where the index turned over a bit
    /// <summary>
    /// Starts far from any real position instead of at zero, so the first position compared against
    /// it cannot coincide with the starting value.
    /// </summary>
    private Vector3 _vesselLast = -Vector3.One * 9999;
    // Commissary Ness. A fixed seat, the host's to keep: a figure
    // settles at one of the sim's held spots and hangs its own balloons
    // over it, one line at a time. Never seed-derived, never persisted.
    private float _nessClock = 30;
    /// <summary>
    /// The same far-off start as _vesselLast: the figure has no seat until one is chosen, and zero
    /// would read as a real spot at the origin.
    /// </summary>
    private Vector2 _nessAt = -Vector2.One * 9999;
    private Vector2 _nessGoal;
    private float _nessLinger = 0;
    // The knight's dash: a push away from the way the body is turned,
    // paid for standing still. The push is an impulse that drains where
    // a rule's thrust drains (walking is the same call, here on the time
    // since motion started); the accent is the wear paid forward and the
    // held frame, both of which yield to the Circle's torment.
    private float _dashKick = 0;
    private float _dashFov = 0;      // the frame's settle, borrowed from the glider
    // The body is the ending's, not a gallery: it stood at the
    // founding's spot until that was said to belong to no party. It is
    // gone completely at what it was, with no marker standing where it
    // fell. Freed beside Ness at the settle.
    // The forms the first _debrisAwake of these five give up: chaff,
    // shell, spike, weave, plate. Taken by address because _debris
    // walks the buffer with an altitude test, and the values are the
    // board's lesson: the eye never met these constants. Undamaged
    // past what it shows: Airfield's MediumGlider bins and its burn
    // ghast are the behavior the debris clock calls.
    private Node3D _debrisRoot;           // freed at arrival: unmet repose
    // The affliction: a real screen, at the surface's opacity, never
    // the scrim. Shown while the veiled landscape carries it; the
    // distortion is add-level transparency over its own target.
    private CanvasLayer _tearLayer;
    private ColorRect _tearRect;
    private ShaderMaterial _tearMat;
    private SubViewport _tearView;
    private Camera3D _tearCam;
    // The view's subject: 0 is the abandoned zone (the same figure the
    // arrival veil shows), 1 the Clover island treeline, which is the
    // part of the cast still standing in the seed.
    private int _tearTarget = 0;
    // dove-in parallax anchor.
    private Vector3 _diveFrom;
    // Leading's high view for the twin portal: nearly straight down
    // from above the prisms, with a slight lean so the prisms'
    // rotated candles show their sides. Toggled like a camera key.
    private SubViewport _backView;
    private Camera3D _backCam;
    private bool _tearAsked = false;
    private float _tearWait = 0;
    private bool _diving = false; // the fall is under way
    /// <summary>
    /// A double rather than a float, so awake seconds keep sub-frame precision even after long
    /// sessions. A value of -1 means the pair has not reached the arms yet.
    /// </summary>
    private double _embraceAt = -1; // awake-secs when the pair reached the arms
    // The post-turn: an unwanted tilt, easing back out from the other
    // way over the return. Horizontal motion settles it faster, the way
    // the thrust is spent in the walk.
    private float _manTilt = 0, _womanTilt = 0;
    // The drift and the wake, across the wire. A figure's tilt is eased
    // as it was stood still (the movement clocks that touch it are the
    // player's own); an axis whose clock is older than a few seconds is
    // not where they saw it last yet and settles there quietly.
    private bool _movesMounted = false;
    private int _cueAct = 0, _cueSeq = 0;
    private int _nessAct = 0, _nessSeq = 0;
    private int _partnerMien = 0, _leadMien = 0;
    private MeshInstance3D _carry, _partnerCarry;
    private float _holdTime = 0, _partnerHoldTime = 0, _holdSend = 0;
    // The spar card's reads: both hands and the palms' stand-point.
    // Written by the settle and by each move's own phases at their
    // beats, dropped on restore like their siblings.
    private Node3D _handR, _handL, _handRig;
    private SubViewport _handView;
    private Camera3D _handCam;
    private MeshInstance3D _palmGlow;
    private OmniLight3D _palmLight;
    private AnimationPlayer _handMoves;
    private float _handOneShot = 0, _castPulse = 0, _firePulse = 0, _handPhase = 0;
    private Vector3 _handBob;
    private float _emerge = 0, _vowAway = 0;
    private ShaderMaterial _skin;
    private float _swingPulse = 0;
    // The keyhole's hit: leading's right hand around the holding one's
    // shaft. The shaft is regrown after load; a held hook does not carry.
    // The two throws are two of the board's souls, so something is
    // held at a time; and there is exactly one call that may catch what
    // is in the air: the change of way, which drops it. An own
    // claiming sticks to every other lance call for its hold, so a
    // second throw queues instead and spins at its own muzzle until
    // the hold yields; the honest queue the air holds.
    private string _handQueued = null;
    // The two-finger palm poke over the wingman's gun: which cast made
    // the pinch, the tip of the forefinger, the gun's held hand and
    // the bow's colour.
    private Node3D _pinchR;
    private Node3D _bowStringTop, _bowStringBottom, _bowArrow, _bowNock;
    private Node3D _vowRings;                // the standing Mikoshi at the west gate
    // The hook's flight drawn over the kept dots: the aim point is
    // computed over the spirecrunch air's own parameters, and walking
    // closer retraces it with the throw's shortening reach.
    private HookFlight _hookFlight;              // kind 0: the band; 1: honey; 2: the key
    private Vector3 _hookAt;                     // the aim point, sent at the throw
    /// <summary>
    /// Horizontal only, since y is zero. The magnitude is sqrt(7.5² + 10.5²) ≈ 12.9 units per
    /// second, with z the larger share.
    /// </summary>
    private Vector3 _hookSpeed = new(7.5f, 0f, 10.5f);
    private Node3D _hookHead;
    // The moving-room drift after an ill Press: both fall over it.
    // Default-referenced wherever it is moved, fixed on the floor at
    // x = 0, LoreBook's discipline in the small.
    // The furnishing of a room: one tagged child of _room for each of
    // its four poses, its own stage of two stairs and three blocks,
    // the black door and the nine-hole key panel. The Arena's ring,
    // its floor and its psalmkeeper are staged the same way.
    private Node3D _room;
    private int _roomKey = 0;
    private byte _roomKind = 0;
    private Vector2 _hostPos;
    private float _hostTime = 0;
    private bool _surfaceAsked = false;
    private int _hostLevel = 0;
    private Label _vitals, _bag, _threat, _noteLabel, _whisperLabel;
    private Control _whisperPanel;
    private Label _hint, _keyList, _goal;
    private ColorRect _fade;
    private ProgressBar _healthBar;
    private Control _craft;
    private PanelContainer _notePanel, _hintPanel;
    private int _piece = 0;
    private VBoxContainer _pauseMain, _pauseSettings;
    private SettingsPanel _settingsPanel;
    private float _isleUnitTop = 0;
    private int _landmarkShift = 0;
    private StandardMaterial3D _beachMat;
    private Control _keep;
    private ScrollContainer _keepScroll;
    private VBoxContainer _keepRows;
    private ScrollContainer _craftScroll;
    private VBoxContainer _craftRows;
    private float _sheetRefresh = 0;
    // The key panel's pivot, and the two brass keys it carries or
    // holds: one parked in the slot (chime form or held form) and the
    // one the hand brought, which stays until the door stands open.
    private Node3D _keyhole, _keyInHand, _keyAtSide;
    private Node3D _keyMarker;               // the key on the pedestal outside the box
    // The watcher: a wide translucent fan of the spotlight and a
    // downward spot under the ceiling, both tinted the wrong colour.
    private MeshInstance3D _watcherFan;
    private MeshInstance3D _watcherPool, _watcherRing;
    private SpotLight3D _watcherSpot;
    private ShaderMaterial _watcherMat;
    // The immortal chest's late life: the lid eases up once the lock
    // has accepted one key (_lidOpen 0..1, the firework's own easing)
    // and the pupil opens where a watched figure settles, easing back
    // down the same way. Both are prop visuals only.
    private float _lidOpen = 0, _dilate = 0;
    private bool _unlockedSeen = false;
    private Control _map, _mapCanvas;
    // The keyed chest: a tabbed, heart-worked band that mirrors into
    // the rest of itself, unlocked by running the wings'-view table as
    // a knot pass (Rules.Wings.KnotPass holds the kind of truth).
    private Node3D _heartLock;
    private bool _mirrorSolved = false;
    private StandardMaterial3D _beamMat;      // the shared carrier the latch darkens
    // The minimised surface's two figures: the office for a figure
    // whose story repaid a guide's ask (a symbol on the files), the
    // matrix for one the sequence was built with (the reread's grid).
    // Built once, the same low room for both, for every seed.
    // One key on a three-way fork: this pair stands on the isle's
    // lavender, the arena's hook-key table. The others sit where a
    // seed built them.
    // The connected pass. This body is the one
    // that hosts: it publishes its position on a fixed clock, a guest
    // receives that, keeps its own on the post, and takes what the
    // snapshots hand back over (_pullSnapshot). `_offDeck` is the
    // word a guest gets of where feet stand, since its own deck does
    // not exist; the isle is the counterpart's and a figure only.
    private bool _hosting = false;
    private float _sendClock = 0;
    private bool _partnerOff = false;       // the shared feet left the deck again
    // Wire prediction: the partner state is eased toward a target
    // extrapolated from the last position, its sent speed (capped) and
    // its turn, rather than set outright each tick. A figure that still
    // suits the way its client says it stands forward at what it saw it
    // do; one that suits it too well or not at all is left where the
    // snapshot put it, because that host still sends truth.
    private Vector3 _partnerV = Vector3.Zero;
    private float _partnerYaw = 0;
    // The helper's start: a release at the post sends a burst, and the
    // burst above is the hunt toward its end. Leading's own start
    // sends a throw's one thrust. The other body drifts at the
    // spring's own acceleration while it lasts and is then brought to
    // the figure that hosts ours: on the same qualified motion and an
    // honest recovery, or never started and let settle to rest.
    private Vector3 _remoteThrust = Vector3.Zero;
    private float _remoteThrustAge = 0;
    private bool _leadOff = false;
    private Vector3 _leadV = Vector3.Zero;
    private float _leadYaw = 0;
    // How many snapshots have come: the connection line reads live
    // with their arrival, and an unconnectable host nags on its own.
    private int _snapshots = 0;
    private float _smokeClock = 0;
    private bool _smokeActed = false;
    // The cross-road, by acts, not frames (the smoking rule's reason).
    // Altruism's post: the road serves the ask, which is the host's.
    // The top's _partnerV is thrust-only, so the anti-spin idling
    // carries over only between the two of us, and held does not
    // touch the thrust, which is why leading acts the same.
    private int _actsServed = 0;             // asks already paid, not redone
    private int _told = 0;                   // asks from the ending not to hail
    // The smoking rule at the second dove: at the Surprise, "the tether never let go" is
    // read by its own road. The Legacy board authored floating boxes at
    // these coordinates without a plan: the road checks them against the
    // world. A figure tornado'd past (300 px) is a report — that race is
    // still told to the heart, with this as the thing it tells.
    private bool _smokeSetUp = false, _smokeDove = false, _smokeWasInside = false;
    private float _smokePartAt = 0;          // progress when the swim began
    private bool _smokeTorn = false;         // a report has been filed
    private float _partnerPeakX = 0;                    // the house's peak after a dock, above the deck's am2
    private int _playFaults = 0;

    // The sketches: a named run of walk-mode inputs for what the
    // posture toggle cannot prove (the music box dance is a floor
    // move, not a posture flip). "ring" walks the Ward, dances, and
    // leaves. The menu's row and F9 prompt start one; lower-case
    // keys are press/release at the same pulse the command acts;
    // uppercase KEY_HOLD_n starts an n-second run of that key's state.
    private string _demo = "";
    private float _demoClock = 0;
    private bool _demoHold = false;
    /// <summary>
    /// A value of -1 means no shot time has been recorded, so any check against it must test for a
    /// negative value before treating it as a time.
    /// </summary>
    private float _shotAt = -1;
    // The twelve doors: the last door stood open, unentered, counts
    // down so its shutter closes again without anyone there. The rest
    // is the settle's share: grumble's island spans the deep water and
    // has no landing before the keep, so a body that comes back to it
    // is set to rest on the kept slab until touchdown can find one.
    private int _nextDoor = 0;
    private float _doorRest = 0;
    // The reader's matter: the boss figures and their orbs, two-frame
    // cycle over their five cast motions.
    private Node3D _sagaRoot;
    // The boss presentation: the figure stands in the sacred game's room
    // outside, holds its motion, and the knight's little shell carries
    // the orb to it. One mesh per kind; the orb's material is shared so
    // it is both a target to aim and a clock to read.
    private Node3D _bossNode;
    private BossKind _bossShown = BossKind.None;
    private StandardMaterial3D _orbMat;
    // The boss bar: equals the played house's layout, and the event's
    // chapter card the same quiet name.
    private PanelContainer _bossBar;
    private Label _bossName, _bossHint;
    private ProgressBar _bossHealth;
    private Label _chapterCard;
    private float _chapterCardTime = 0;
    private int _chapterSeen = 0, _drawnSeen = 0;   // last beat announced / drawn over
    // The epilogue cycle on the figures, switched between the six esi
    // portrait ids convention's mapping: id k shows mannequins in
    // generation (k-1)/2 (even k Woman, odd Man).
    private MeshInstance3D _haloMan, _haloWoman;
    private Node3D _wingsMan, _wingsWoman;
    private float _wingFlap = 0;
    private Label _waypoint;
    private float _lockTop = 0, _haze = 0;
    // Isle Under: the Origami isle's founded drift. NONE until
    // a core is laid. Probe: descending reaches the isle's found depth
    // before a density with a campaign gives out (requests d≥2c when
    // the drift has no core; requests none when the set includes one).
    private int _isleUnder = 0;  // the Isle Under beat: the drift's distance
    private float _tornHold = 0; // adrift under the rift: the event's money
    private Vector3 _tornAt;
    private float _bondClock = 0; // first-bond swell: the surface holds still
    private Node3D _sky;
    private MeshInstance3D _longing;
    // The sent rung, as seen by the other body. Eased over something
    // shorter than the send interval so the state update never reads
    // as a jerk; only a thrust live in the first place is carried,
    // because coasting is already the recipient's own physics.
    // The thrust and its age, a deadline by remaining seconds: the
    // countdown rides the delta between the last thrust datagram and
    // the force estimate on either body, so neither end is a clock
    // the other does not see.
    // The origami firework: edges hack in one at a time over its own
    // clock, the marker wave's term. Never written into the seed.
    // The asker's settled-surface sky and dispatch.
    private MeshInstance3D _slamRing;
    private bool _slamWas = false;
    private float _autosave = 0;      // the host's save clock, wall-time
    private Control _ending;         // the community settle's lines
    // Forks settled with a portal hunt visit fewer spires.
    // The station: off the body's road south of the badlands, a
    // triangular ledge with a rail on its west side and a gull on its
    // own fin. It is the seed's answer to the figure who could not be
    // drawn there.
    private Node3D _stationRoot;
    private MeshInstance3D _stationGhost;
    private Node3D _shadeRoot;
    private MeshInstance3D _bolt, _boltFlash;
    private Vector3 _boltA, _boltB;
    private float _boltTime = 0;
    // The first and second vessels, loaded once to copy from
    // (ConvergenceVessel; none of Capacitor's paths, the board's
   // object naming carries no meaning here either).
    // The sacrifice's presentation: the chosen vessel stations in the
    // black chamber the rift broke open, holding a fist closed; held,
    // the body opens: the heart dims, a pillar of white from the
    // road, the ribbons rising, the figure blown open one limb at the
    // time; and the black closes after, leaving the heart as it is.
    private PackedScene _shadeModel;               // the same two vessels, warmed
    // The mechanic beat, priority order: a quake's shockwave and the
    // pair's first bond first, then a missed ring by gale, fog, tide,
    // glider and scout in turn, then a found cache with its gate
    // (still through seeds with loaded shelter parts), last the
    // garden and the conditions reading. Newest event only; the
    // player's own parties stay silent. A tear ends the beat: its
    // palette, no shockwave, no stamp.
    private int _seenWaves = -1;      // -1: unwritten
    /// <summary>
    /// Starts at None, so the first real mood read differs from it and is acted on once.
    /// </summary>
    private Zenrolix.Rules.Zenrolix.Mood _seenMood = Zenrolix.Rules.Zenrolix.Mood.None;
    // The convergence's found metal: the vessels' heart, seen from
    // whichever body reaches it. Set once per layout stamp.
    private Node3D _vesselHeart;
    private MeshInstance3D _heartPillar;
    // Rings shown so far: the qualifier settles one every tenth of
    // the road down, counted by asks served rather than by frames
    // (the cross-road's phase rule, the same reason in reverse).
    private int _ringsShown = 0;
    private float _ringSettle = 0;
    private float _togetherFor = 0;
    private float _whisperRest = 0, _whisperClock = 0;
    private BossKind _bossWatched;
    private string _whisper;
    // Seen from the outside of the veil: a second light that does not
    // start until the curtain rises, and a settled disc well past its
    // frame so the two are read as one thing.
    private ShaderMaterial _aetherMat;     // the sky's fx, for the drag clock
    private float _underAether = 0;  // how far the feet are under the disc
}
