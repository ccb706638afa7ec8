/*
 * Holds the per-instance state of the SurvivalScene node: readonly rule and simulation objects
 * created once, lookups from integer ids to scene nodes and materials, lists of spawned visuals,
 * and scalar values that start at sentinels or fixed values. The readonly collections and objects
 * keep the same reference for the node's lifetime while their contents change; the scalar fields
 * can be reassigned.
 */
using System.Collections.Generic;
using System;
using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
    /// <summary>
    /// Keyed by shade id; each entry pairs the id of the body that struck with the time of the blow.
    /// </summary>
    private readonly Dictionary<int, (int Who, float At)> _lastBlow = new();
    private readonly int[] _dance = new int[4];
    /// <summary>
    /// These six objects are built once per scene instance by their field initializers, before the
    /// constructor body runs, and the readonly modifier stops them from being replaced later.
    /// </summary>
    private readonly VoidSurvival _sim = new();
    private readonly EtherSea _sea = new();
    private readonly EtherCurrent _current = new();
    private readonly LooshField _loosh = new();
    private readonly Passage _passage = new();
    private readonly PlayerMotor _motor = new();
    private readonly List<LooshField.Rift> _rifts = new();
    private readonly List<Node3D> _riftNodes = new();
    private readonly List<StandardMaterial3D> _tileGlow = new();
    private readonly List<EtherSea.SparkView> _sparks = new();
    private readonly List<EtherSea.SparkView> _openSparks = new();
    private readonly List<EtherSea.SparkView> _shoreSparks = new();
    private readonly List<EtherSea.SparkView> _ashSparks = new();
    private readonly List<EtherSea.IsleView> _isles = new();
    /// <summary>
    /// Starts at -1, which is not a valid list index.
    /// </summary>
    private int _onTile = -1;
    /// <summary>
    /// _builtStamp starts at int.MinValue, below every other int, so any other stamp compares as
    /// greater and is never equal to it.
    /// </summary>
    private int _leadSeen = 100, _partnerSeen = 100, _builtStamp = int.MinValue;
    private string _note = "";
    private float _pitch = -0.35f;
    private int _myId = 1;
    private int _heardStuff = -1, _heardSections = -1;
    private Vector2 _nessAt = new(-1f, 0.57735026f);
    /// <summary>
    /// _nessGoal starts equal to _nessAt, so the position begins already at its goal.
    /// </summary>
    private Vector2 _nessGoal = new(-1f, 0.57735026f);
    private float _nessLinger = 6f;
    /// <summary>
    /// The fixed seed gives the same sequence of values on every run with the same runtime, unlike
    /// an unseeded Random.
    /// </summary>
    private readonly Random _nessRng = new(1717);
    private readonly Dictionary<int, float> _strokes = new();
    private readonly Dictionary<int, Node3D> _debrisNodes = new();
    private readonly Tear _tear = new();
    private int _tearTarget = -1;
    private Vector3 _diveFrom = new(6f, 1.5f, -6f);
    private double _embraceAt = -1000d;
    private readonly HashSet<int> _fallenSeen = new();
    private readonly Gait _manGait = new();
    private readonly Gait _womanGait = new();
    private readonly Dictionary<int, Grab> _grabs = new();
    private readonly Dictionary<string, Node3D> _gear = new();
    private int _roomKey = -1;
    private readonly Dictionary<int, Node3D> _lootNodes = new();
    private readonly HashSet<int> _lootAsked = new();
    private readonly Dictionary<int, IsleShow> _isleShows = new();
    private float _isleUnitTop = -1f;
    /// <summary>
    /// Five slots; as an array of nullable Tool, each slot holds null until something is assigned
    /// to it.
    /// </summary>
    private readonly Tool?[] _bar = new Tool?[5];
    private readonly HashSet<Tool> _barSeen = new();
    private readonly List<Action> _keepPaint = new();
    private readonly List<Action> _craftPaint = new();
    /// <summary>
    /// Starts with two strings already present, so Contains on them is true before anything is
    /// added.
    /// </summary>
    private readonly HashSet<string> _met = new() { "shade", "sluggle" };
    private float _dilate = 1f;
    private readonly int[] _mirrorTurn = new int[4];
    private readonly List<Node3D> _mirrorNodes = new();
    private readonly List<MeshInstance3D> _beamRods = new();
    private readonly HashSet<long> _readyPeers = new();
    private float _remoteThrustAge = 0.3f;
    private float _smokePartAt = -1f;
    /// <summary>
    /// Starts at float.MinValue, so any finite float compares as at least as large.
    /// </summary>
    private float _partnerPeakX = float.MinValue;
    private string _demo = "";
    private float _shotAt = -1f;
    /// <summary>
    /// Two entries, both -1, matching the two elements of _doorNodes.
    /// </summary>
    private readonly int[] _doors = { -1, -1 };
    private readonly MeshInstance3D[] _doorNodes = new MeshInstance3D[2];
    private readonly Saga _saga = new();
    private readonly List<Node3D> _bossParts = new();
    private readonly Dictionary<int, MeshInstance3D> _orbNodes = new();
    private readonly List<(int, int, Node3D, StandardMaterial3D, OmniLight3D)> _pylons = new();
    private readonly List<(int, Node3D)> _shrines = new();
    private int _chapterSeen = -1;
    private float _lockTop = 2.5f;
    private readonly List<(MeshInstance3D, StandardMaterial3D)> _lockCrystals = new();
    private int _isleUnder = -1;
    private readonly List<(Node3D, Vector3)> _skyFigures = new();
    private readonly Dictionary<int, (Station kind, Node3D node)> _stationNodes = new();
    private readonly Dictionary<int, Node3D> _shadeNodes = new();
    private readonly List<(MeshInstance3D, Vector3, Vector3, float)> _volleys = new();
    private readonly List<MeshInstance3D> _threads = new();
    private readonly List<MeshInstance3D> _beams = new();
    private readonly Dictionary<Node3D, List<Node3D>> _wings = new();
    /// <summary>
    /// Seven elements, the same length as _whisperNext.
    /// </summary>
    private readonly Node3D[] _chapterRings = new Node3D[7];
    private int _ringsShown = -1;
    private float _whisperRest = 60f;
    private readonly int[] _whisperNext = new int[7];
    private readonly Queue<string> _whisperLines = new();
    private string _whisper = "";

    /// <summary>
    /// The body is empty, so all starting state comes from the field initializers above.
    /// </summary>
    public SurvivalScene()
    {
    }
}
