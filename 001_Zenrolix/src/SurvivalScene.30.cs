using Godot;
using System.Collections.Generic;

namespace Zenrolix;

/// <summary>
/// The walkable place.
/// </summary>
[ScriptPath("res://Scripts/SurvivalScene.cs")]

public partial class SurvivalScene : Node3D
{
	bool InBallroom;
	bool PrizeOpen;
	/// <summary>
	/// Unlike NessStrike, this stop can be released with Q.
	/// </summary>
	bool Anchored;       // the Ness hard-stop: movement dies; Q releases (halt-and-interrupt)
	/// <summary>
	/// Movement stops but swings still land, and Q does not release it.
	/// </summary>
	bool NessStrike;     // the knockdown stun: movement dies, swings still land, no Q release
	float NessRange;     // strike reach
	float NessCadence;   // strike swing-clock cap
	bool HoldingLine;    // holding both hooks on the tether (shark stand-ins)
	bool HookOut;        // the surface codex overlay is open (covers Hook, Craft and Keep)
	Vector3 RoomOrigin;
	bool PauseSettingsOpen; // the pause menu is on its Settings page (so its panel spans the field)
	bool RebindingKey;   // the codex is capturing the next key as a controls rebind
	bool Building;       // the Craft tab grid takes the whole sheet
	/// <summary>
	/// A and D move through these in a fixed order: Craft, then Keep, then Map.
	/// </summary>
	bool CraftOpen, KeepOpen, SheetOpen, MapOpen; // the A/D cycle: Craft -> Keep -> Map
	bool InMirrorRoom;   // standing in the silver chamber (sky idle scopes to it)

	string _cageReady; // the annex door live and serving when the departure was entered, or null
	/// <summary>
	/// Null means no dance is active; _danceStep indexes into this key.
	/// </summary>
	string _dance;     // sticky dance key (null = silent): the pad order written at the gates
	int _danceStep;    // which tile of it is next
	/// <summary>
	/// -1 means no tile yet, so the first tile stepped on always counts as a change.
	/// </summary>
	int _onTile = -1;  // last tile the player's feet were on
	float _danceClock, _wrongFlash;
	MeshInstance3D _danceSolved;
	MusicBox _musicBox;
	MeshInstance3D _man, _woman;           // tall carriers of the two proxies
	Node3D _manBody, _womanBody;
	Node3D _manRig, _womanRig;
	MeshInstance3D _spindle, _core;
	MultiMeshInstance3D _filament, _shardsDown;
	MeshInstance3D _boundary, _keel;
	MeshInstance3D _ghost, _squareGhost;
	ShaderMaterial _worn;                // the slaved fault skin on both proxies
	MultiMesh _wornSquares;
	MeshInstance3D _shark;               // the storm's stand-in
	/// <summary>
	/// Kept from the start, never reset to null, so it can be read or added to before the scene is
	/// set up.
	/// </summary>
	List<System.Numerics.Vector3> _sharkMoves = new();
	HookRope _hook, _partnerHook;
	MeshInstance3D _tether;
	MultiMeshInstance3D _beads;          // the far-bank train, lit at the far bank (outer "Trail")
	Node3D _riftRoot;                    // the outer shaft
	SharkAffliction _affliction;
	Node3D _isleRoot;
	MultiMeshInstance3D _openMotes, _shoreMotes, _ashMotes;
	ShaderMaterial _manMat, _womanMat;   // both proxies, slaved
	float _manHurt, _womanHurt;          // impact rings (game time)
	List<System.Numerics.Vector3> _leadSeen = new();
	List<System.Numerics.Vector3> _partnerSeen = new();
	ShaderMaterial _upMat, _wornMat, _coreMat;
	Camera3D _camera;
	MeshInstance3D _net;                 // your net strung between the arms, when you carry it
	ShaderTexture _upAlbedo;
	Label _status, _story, _time;
	float _frame;
	/// <summary>
	/// Starts at full health so the first reading of a lower value shows the hurt cue; it is not
	/// set off on spawn.
	/// </summary>
	float _seenHealth = 1f;
	/// <summary>
	/// Starts at 1 and falls toward 0.
	/// </summary>
	float _hurt = 1f;                    // 1->0 when health drops, the warm cue fading

	// the playing body, the glide between steps, and whether it is in the water
	ulong _builtStamp;   // assembly generation the world was last woven against

	/// <summary>
	/// Null whenever no sea world is being swum.
	/// </summary>
	Zenrolix.Rules.EtherSea.Domain _swimWorld;   // the sea world being swum (else null)
	bool _offDeck, _onDock, _onIsle;
	bool _hop;
	float _flashTime;
	string _flash;

	// the fresh story and the partner's arrivals
	string _note;
	float _noteTime;
	float _partnerClock;
	float _hookTime, _partnerHookTime;
	bool _sharkPlaced;
	System.Numerics.Vector3 _sharkAt, _sharkPrev;
	System.Numerics.Vector3 _hookA, _hookB, _partnerA, _partnerB;
	float _rim;
	// first person: the ship's yaw and pitch, the velocity the speed rushes read,
	// the pad slot in hand
	float _yaw, _pitch;
	Godot.Vector3 _adrift;
	int _slot;
	float _lanceCooldown, _bladeCooldown;
	Godot.HBoxContainer _slots;
	/// <summary>
	/// Sized once to Pads.Records.Count when the scene is made, so each pad record gets its own
	/// label slot; a record count that changes later is not followed here.
	/// </summary>
	Godot.Label[] _slotNames = new Godot.Label[Pads.Records.Count];
	Godot.Control _pause;
	Godot.Control _cursor; // the menu cursors, each overlaid exactly on its live button
	Godot.Label _keys;
	Godot.Control _sheet;
	bool _showBeads;
	Zenrolix.Rules.EtherSea.Domain _lookMute;   // the ether's shorelines, muted here
	int _myId;                           // which vow you are, for the served row
	bool _wasGone;
	Sound _sound;
	/// <summary>
	/// Tracked by position so each pickup gets its ceremony once.
	/// </summary>
	List<System.Numerics.Vector3> _heardStuff = new(); // pickups already answered with the ceremony
	/// <summary>
	/// Tracked by position so each broken section plays its sound once.
	/// </summary>
	List<System.Numerics.Vector3> _heardSections = new(); // broken ones already answered with the sound
	/// <summary>
	/// -1 means no tear has been answered yet, so the first value read, whether inside or outside,
	/// always differs from it.
	/// </summary>
	float _heardTear = -1f;                            // tear already answered (0 inside, 1 outside)
	bool _vesselLast;                                  // whether the vessel was inside
	// ---- the Ness ----
	int _nessClock;                                    // frames until the next check
	/// <summary>
	/// Two heights used as Lerp factors: the lamp moves from _nessAt toward _nessGoal.
	/// </summary>
	float _nessAt, _nessGoal;                          // the lamp's height (Lerp factors)
	float _nessLinger;                                 // extra hold while a pose lands
	/// <summary>
	/// A single spring drives roll, FOV and vignette, so all three move together.
	/// </summary>
	AngularSpring _dashKick;                           // the roll/FOV/vignette echo, one spring
	float _dashFov;                                    // the FOV part of that echo (deg)


	Node3D _debrisRoot;
	CanvasLayer _tearLayer;
	ColorRect _tearRect;
	ShaderMaterial _tearMat;
	SubViewport _tearView;
	Camera3D _tearCam;
	float _tearTarget;
	// ---- the embrace: the tear dives you into the other boat ----
	SubViewport _diveFrom;       // OUR hull right now
	SubViewport _backView;
	Camera3D _backCam;           // that view, so a veil hands off to the lens under it
	bool _tearAsked;
	float _tearWait;
	bool _diving;
	float _embraceAt;            // our virtual start at _time (smooth across the cut)
	float _manTilt, _womanTilt;  // waving hands
	bool _movesMounted;  // the act players are woven into the world
    // ---- the cue conductor: one player re-armed by trigger, not re-created per beat ----
    Staging.Cue _cueAct;
    int _cueSeq;
    Staging.Cue _nessAct;
    int _nessSeq;
    ManFollow _partnerMien;  // what the man is doing with his own hands this beat
    ManFollow _leadMien;
    HandFollow _carry;
	HandFollow _partnerCarry;
	float _holdTime, _partnerHoldTime;
	bool _holdSend;      // your pulses leave with the link
	GrabHand _handR, _handL;
	HandFollow _handRig;
	SubViewport _handView;
	Camera3D _handCam;
	MeshInstance3D _palmGlow;   // what the held pads give off NOW, read at your palm
	OmniLight3D _palmLight;     //   (each pad in the hand shines in its own colour)
	// the hands' authored decks
	ActPlayer _handMoves;
	float _handOneShot;         // a once-per-act clock (the tear's fold)
	float _castPulse, _firePulse; // the swing pose owns the ring; the way-point light owns firing
	float _handPhase, _handBob;
	float _emerge;       // 1 = the vessel boiling (no stepping on it), -> 0
	float _vowAway;      // > 0 for the act's length
	ShaderMaterial _skin;   // the body's own read: stillness and nearness
	float _swingPulse;   // the bow's own clock
	/// <summary>
	/// Latched at one request: a second throw or cradle asked for while one plays does not stack.
	/// </summary>
	int _handQueued;     // +1 throw, -1 cradle, latched while one is already playing
	MeshInstance3D _pinchR;  // the right hand's arrow, grown at the pinch
	MeshInstance3D _bowStringTop, _bowStringBottom, _bowArrow, _bowNock;
	MultiMesh _vowRings;
	Node3D _hookFlight;
	System.Numerics.Vector3 _hookAt;
	float _hookSpeed;
	MeshInstance3D _hookHead;
	// the rooms the saga opened, their sealed doors, and the coming back to both
	Node3D _room;        // the chamber currently built (null on the walk)
	/// <summary>
	/// -1 means no chamber has been built yet; 0..3 line up with the four memory slots read by
	/// ShowMemories.
	/// </summary>
	int _roomKey = -1;   // what it holds: 0..3 a memory, 4 the heart, 5 the moat sigil
	int _roomKind;       // 0 memory, 1 heart flight, 2 open the vessel, 3 recall
	System.Numerics.Vector3 _hostPos; float _hostTime;
	bool _surfaceAsked;  // the partner's first ask is out
	int _hostLevel;      // the host's dive level, for blaming a slow finder
	// ---- survival: the vitals and the one bag that names what is in it ----
	VitalsView _vitals;
	Zenrolix.Rules.VoidSurvival.StationView _bag;
	/// <summary>
	/// Blank on the COMMONS, where there is no threat to name.
	/// </summary>
	string _threat;       // what to name instead of death (blank on the COMMONS)
	CanvasItem _noteLabel, _whisperLabel, _whisperPanel, _hint, _keyList, _goal, _fade, _healthBar, _craft, _notePanel, _hintPanel, _piece, _pauseMain, _pauseSettings, _settingsPanel, _isleUnitTop, _landmarkShift, _beachMat;
	Control _keep;                 // the shared inventory sheet's two tabs
	ScrollContainer _keepScroll;   // the Keep body (tab 1)
	VBoxContainer _keepRows;       //   its rows
	ScrollContainer _craftScroll;  // the Craft body (tab 2)
	VBoxContainer _craftRows;      //   its rows
	int _sheetRefresh;             //   the Keep body repaints while the sheet is up
	MeshInstance3D _keyhole;

	// the key the player sees
	bool _keyInHand;
	System.Numerics.Vector3 _keyAtSide;
	MeshInstance3D _keyMarker;
	MeshInstance3D _watcherFan;
	MultiMeshInstance3D _watcherPool;
	MeshInstance3D _watcherRing;
	Light3D _watcherSpot;
	ShaderMaterial _watcherMat;
	Node3D _lidOpen;
	float _dilate;
	bool _unlockedSeen;
	// the drawn map
	Control _map;                  // the drawn map (reached by the A/D cycle: Craft -> Keep -> Map)
	Control _mapCanvas;
	// the mirror room
	bool _mirrorTurn;              // the panel is at the player's left
	bool _heartLock;               // the motion strip on the heart card
	bool _mirrorSolved;
	ShaderMaterial _beamMat;
	// ---- remote pose (room-local) and the send clock ----
	bool _hosting;                         // the onboard ledger is authoritative here
	float _sendClock;
	/// <summary>
	/// Room-local, so it holds true whichever room each player builds it in.
	/// </summary>
	Vector3 _partnerOff;                   // last arrived, room-local
	/// <summary>
	/// Found from the change between two arrivals over the time between them, giving the speed the
	/// mien reads.
	/// </summary>
	Vector3 _partnerV;                     // estimated (post - pre)/dt for the mien speed
	float _partnerYaw;
	// a remote thrust, queued here and taken at the next thrust test
	bool _remoteThrust;
	float _remoteThrustAge;
	Vector3 _leadOff, _leadV;              // for this instance's self-mirror
	float _leadYaw;
	List<Zenrolix.Net.VowLink.Pose> _snapshots = new();
	// the open-words scene's beats are gated and one-shot
	float _smokeClock;
	bool _smokeActed;
	bool _actsServed;                      // first smoke frame the threshold was live
	bool _told;                            // a line has been spoken to the horn
	bool _smokeSetUp;                      // the authored camera/pose are in place
	bool _smokeDove;
	bool _smokeWasInside;                  // the smoke camera's own headbob (local truth)
	float _smokePartAt;                    // the authored dodge
	bool _smokeTorn;                       // the vessel has been torn this scene

	// the smoke harness reads the partner's YAW through this field
	float _partnerPeakX;

	bool _playFaults;                      // deliberate departures the green tests do not walk

	// ---- the walkthrough ----
	bool _demo;            // the cinematic is running; navigation ignores input
	float _demoClock;      // seconds since it started
	/// <summary>
	/// -1 means the walkthrough is still moving; 0 and 1 are the only held poses.
	/// </summary>
	int _demoHold = -1;    // a held pose (0 lingering, 1 having come back); -1 moving

	// ---- the sagas: walk the authored navigation path, and the shore's crossings ----
	float _shotAt;                                    // seconds secured this stretch
	int _doors;
	/// <summary>
	/// Index into _doorNodes of the door the keystone is waiting on.
	/// </summary>
	int _nextDoor;                                    // the index the keystone waits on
	List<Node3D> _doorNodes = new();
	/// <summary>
	/// Holds each door's sealed and open poses so a wrong turn can put the door back to its sealed
	/// pose.
	/// </summary>
	readonly List<(Node3D Body, Vector3 Rest, Vector3 Open)> _doorRest = new(); // sealed poses, reversed on a wrong turn
	Node3D _sagaRoot, _bossNode;
	bool _bossShown;
	ShaderMaterial _orbMat;
	MeshInstance3D _bossBar;
	Label _bossName;
	Label _bossHealth;
	Label _bossHint;
	Node3D _chapterCard;
	float _chapterCardTime;
	/// <summary>
	/// One flag per chapter title, sized from the same table as the rings below, so a chapter index
	/// into any of these three arrays stays in range.
	/// </summary>
	bool[] _chapterSeen = new bool[Zenrolix.Rules.Saga.TheoryTitles.Length];
	// the optional second-pair cutaway
	bool _drawnSeen;
	// the authored 3D paper cutaway
	MeshInstance3D _haloMan, _haloWoman;
	WingBeat3D _wingsMan, _wingsWoman;
	float _wingFlap;
	CanvasItem _waypoint, _lockTop;
	ColorRect _haze;                 // the evil part made visible
	/// <summary>
	/// Null when not on an isle.
	/// </summary>
	Node3D _isleUnder;     // the further-down geometry of the isle you are on (null off one)
	bool _tornHold;
	System.Numerics.Vector3 _tornAt; // the vessel's short, torn walk through the shaft
	float _bondClock;      // together-time, for the camera's own breath
	// the outer world's live layers, not restarted by a streak each frame
	Node3D _sky;           // the game's own weather (dome + rolling clouds + lanterns)
	MeshInstance3D _longing; // the everywhere wash
	MeshInstance3D _slamRing;
	float _slamWas;
	float _autosave;
	bool _ending;
	/// <summary>
	/// Null anywhere other than Station 7.
	/// </summary>
	Node3D _stationRoot;    // the hulk and crate on their float track (null off Station 7)
	MeshInstance3D _stationGhost; // your station's own light standing off the other's
	// ---- the shaft's lightning ----
	Node3D _shadeRoot;     // the built storm for the chapter it was built at
	MeshInstance3D _bolt;
	float _boltFlash;      // 1 when a path strikes, fading
	bool _boltA;           // whose spine was struck this beat
	bool _boltB;
	float _boltTime;       // cadence clock, in seconds
	Zenrolix.Rules.ShadeSwarm.Model? _shadeModel;
	int _seenWaves;
	/// <summary>
	/// -1 means no mood has been seen yet, so the first mood read always counts as a change.
	/// </summary>
	int _seenMood = -1;
	// ---- the heart ledger panel: the chapter cards with their ring toggles, and the
//      lit pillar that marks the heart's chapter ----
	Node3D _vesselHeart;
	Node3D _heartPillar;
	/// <summary>
	/// Paired with _ringsShown by index; both arrays are sized from TheoryTitles so they stay the
	/// same length.
	/// </summary>
	Node3D[] _chapterRings = new Node3D[Zenrolix.Rules.Saga.TheoryTitles.Length];
	bool[] _ringsShown = new bool[Zenrolix.Rules.Saga.TheoryTitles.Length];
	/// <summary>
	/// Negative means no settle is running.
	/// </summary>
	float _ringSettle = -1f;
	// ---- how long you two have been together in this session ----
	float _togetherFor;
	// ---- the whispers: one ambient line at a time ----
	int _whisperRest;       //   the bank rest this chain is serving
	float _whisperNext;     //   chapter-seconds wait before the next line may land
	float _whisperClock;    //   chapter-seconds to the next ambient one
	/// <summary>
	/// -1 means no boss recap has played yet, so any arc index counts as new.
	/// </summary>
	int _bossWatched = -1;  //   the boss arc whose recap has played
	Label _whisper;

	ShaderMaterial _aetherMat; // the Ness scrim
	bool _underAether;

	// the keepsake page: the memories the shrines gave back
	void ShowMemories(Label memories)
	{
		var lines = new List<string>();
		// Only the first four memory slots are walked, matching the 0..3 memory keys a room can
		// hold; MemoryText must have at least four entries.
		for (int i = 0; i < 4; i++)
		{
			// A memory line appears only once its shrine is taken, so the list can have gaps in
			// the order and still read top to bottom.
			if (_saga.Taken(i))
				lines.Add("· " + Zenrolix.Rules.Saga.MemoryText[i]);
		}
		// When no shrine has been taken, the page names where memories come from instead of
		// showing an empty list.
		memories.Text = lines.Count == 0
			? "memories: none yet. the shrines on the shores hold them"
			: "memories:\n" + string.Join("\n", lines);
	}

	// the keepsake page: the letters the relics keep
	void ShowLetters(Label letters)
	{
		// Only the letters that exist can be shown, so the relic count is capped at the table
		// length. With 7 relics and 5 letters the page shows 5 and reads "5 of 5"; with 0 relics
		// the early return below fires.
		int count = Mathf.Min(_saga.Relics, Zenrolix.Rules.Saga.Letters.Length);
		if (count == 0)
		{
			letters.Text = "letters: none yet. each island's relic keeps one";
			return;
		}
		var lines = new List<string>();
		// Letters are shown in table order from the first, so the nth relic always shows the nth
		// letter, whichever island it came from.
		for (int i = 0; i < count; i++)
			lines.Add($"from {Zenrolix.Rules.Saga.Letters[i].Item1}:\n\"{Zenrolix.Rules.Saga.Letters[i].Item2}\"");
		// Letters are joined by a blank line because each one already spans two lines, its sender
		// and its quoted text.
		letters.Text = $"letters ({count} of {Zenrolix.Rules.Saga.Letters.Length}):\n" + string.Join("\n\n", lines);
	}
}
