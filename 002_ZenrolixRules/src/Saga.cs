/*
 * Runs a seven-chapter story on top of a VoidSurvival simulation. Each Step takes the elapsed
 * seconds and, in order, grants wishes, runs the storm clock, moves the key and keyhole, closes
 * every chapter whose goals all report done, wakes the boss tied to the next goal, and tallies
 * that boss once it falls. Goals are delegates that read counters on the sim or on this object, so
 * progress is recomputed whenever it is asked for and is never stored. Side puzzles (pylon rings,
 * the crystal lock, relics, the parting) run on calls from outside and only change the counters
 * and bitmasks that goals read. Every message joins one queue that callers drain through TryEvent,
 * and ReadLater relies on the Boss that Read restores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.IO;

namespace Zenrolix.Rules;

/// <summary>
/// DebrisDrawn, Berths, LedgeGlows, Islands, Escaped, LockX and LockZ have public setters and can
/// be raised from outside; every other property here changes only through this class's own methods.
/// </summary>
public sealed class Saga
{
    /// <summary>
    /// Shores sizes _pylonStep and is the shrine count chapter VI asks for; Pylons is the length of
    /// each shore's ring sequence; LockCrystals is the size of the crystal ring.
    /// </summary>
    public const int Shores = 4;
    public const int Pylons = 3;
    public const int LockCrystals = 5;
    /// <summary>
    /// 31 has the low five bits set, so the lock counts as open only when every one of the five
    /// crystals is lit.
    /// </summary>
    private const int LockFull = 31;
    /// <summary>
    /// KeyStep is also compared by value in StepKey to decide when debris should carry the key, so
    /// the goal text and that check share this one string.
    /// </summary>
    public const string KeyStep = "find the key: a gold-lit clock drifts near the vessel. draw it in with the tether, tear it open (T) and dive (E). the key is inside";
    public const string TurnStep = "carry the key to the keyhole (it comes to the vessel's edge) and turn it: E beside it";
    /// <summary>
    /// per shore, how many pylons have been hit in the right order, from 0 to Pylons; a wrong hit
    /// sets it back to 0.
    /// </summary>
    private readonly int[] _pylonStep = new int[Shores];
    /// <summary>
    /// messages in the order they were raised; only TryEvent removes them.
    /// </summary>
    private readonly Queue<string> _events = new();
    /// <summary>
    /// bit s is set once shore s's pylons were lit in order; _taken below sets bit s once that
    /// shore's memory is taken, and Memories counts its bits.
    /// </summary>
    private int _solved;
    private int _taken;

    /// <summary>
    /// Progress returns (have, need), with have clamped to need by Count or Yes; a goal is done
    /// when have reaches need.
    /// </summary>
    public sealed record Goal(string Text, Func<VoidSurvival, Saga, (int, int)> Progress);

    /// <summary>
    /// Reward is a params array, so a chapter built without reward values gets an empty array and
    /// grants nothing when it closes.
    /// </summary>
    public sealed record Chapter(string Title, string Opening, string Closing, Goal[] Steps, params (Supply, int)[] Reward);

    /// <summary>
    /// chapters run in array order and Index points at the current one. WakeBoss picks some goals
    /// by their position in Steps, so moving a goal also changes which goal wakes a boss.
    /// </summary>
    public static readonly Chapter[] Chapters = new[]
    {
        new Chapter("I. adrift", "the void tore them out of the world together. they woke on a raft of light, still holding hands",
            "a vessel, a bench, a way to work. whatever this place is, they will not wait to be saved",
            new[]
            {
                new Goal("pick up the glowing filament (E) and grow the vessel to 8 sections",
                    (sim, _) => Count(sim.TriangleCount + sim.SquareCount, 8)),
                new Goal("hold the tether on drifting objects: draw in 3",
                    (_, g) => Count(g.DebrisDrawn, 3)),
                new Goal("make a paddle (Tab): click at the deck's edge to stroke the vessel along your look, and to push off when it runs aground",
                    (sim, _) => Yes(sim.HasTool(Tool.Paddle))),
                new Goal("build a workbench (Tab): tools and gear are made standing at it",
                    (sim, _) => Yes(sim.HasStation(Station.Bench))),
            })
        { Reward = new[] { (Supply.Glass, 2), (Supply.Loosh, 6) } },

        new Chapter("II. the current", "the aether carries them somewhere. the islands it passes remember who they were",
            "on the first island she found the diner, the night they met. he remembered her laugh",
            new[]
            {
                new Goal("build a loom: it spins filament from ether",
                    (sim, _) => Yes(sim.HasStation(Station.Loom))),
                new Goal("build a condenser: loosh from ash, to eat and to dive",
                    (sim, _) => Yes(sim.HasStation(Station.Condenser))),
                new Goal("make the ether bow at the workbench: the lance is close, the bow reaches",
                    (sim, _) => Yes(sim.HasTool(Tool.Bow))),
                new Goal("bring down the ash moth with the bow: break an eye-spot on its wings, then strike its body",
                    (_, g) => Count(g.MothDown, 1)),
                new Goal("drift to an island: the current carries the vessel there in time (the paddle steers it a little)",
                    (_, g) => Count(g.Berths, 1)),
                new Goal("on the first island, hit the three pylons in the order of their rings (bow, or lance up close), then walk into its shrine",
                    (_, g) => Count(g.Memories, 1)),
            })
        { Reward = new[] { (Supply.Ether, 4), (Supply.Ash, 3) } },

        new Chapter("III. inside the dream", "every drifting thing has a room inside it, and in every room a piece of them",
            "up on the ledge a glow sang the song from the car radio. they both knew the words",
            new[]
            {
                new Goal("hold T near a humming piece you drew in, then E to dive inside",
                    (sim, _) => Count(sim.Debris.Dives, 1)),
                new Goal("make the portal gun at the workbench",
                    (sim, _) => Yes(sim.HasTool(Tool.Portal))),
                new Goal("inside debris, take a glow from a ledge with the portal gun",
                    (_, g) => Count(g.LedgeGlows, 1)),
                new Goal("silence the choir: with the bow, strike only the mask that sings, as the song passes",
                    (_, g) => Count(g.ChoirDown, 1)),
            })
        { Reward = new[] { (Supply.Echo, 1), (Supply.Glass, 3) } },

        new Chapter("IV. the warden", "something guards the current. it has noticed them. it wants one of them to stay",
            "the warden folded into nothing. in its place, a core of light, warm as a hand",
            new[]
            {
                new Goal("build a ward lantern: the warden calls shades",
                    (sim, _) => Yes(sim.HasStation(Station.Lantern))),
                new Goal("open two island shrines: the third island you find holds the second",
                    (_, g) => Count(g.Memories, 2)),
                new Goal("bring down the warden with the bow: break its three shield crystals, then its eye",
                    (_, g) => Count(g.WardenDown, 1)),
            })
        { Reward = new[] { (Supply.Core, 1), (Supply.Echo, 1) } },

        new Chapter("V. the hunger", "sluggle comes for the hull again and again. and out in the dark a keyhole hangs, waiting for its key",
            "the scales it sheds are hard as promises. it will be back. so will they",
            new[]
            {
                new Goal("make the halo at the workbench from the warden's core",
                    (sim, _) => Yes(sim.HasTool(Tool.Halo))),
                new Goal("when sluggle dives on the hull, meet it at the edge with the lance until it flies off (it sheds a scale)",
                    (sim, _) => Count(sim.Beast.DrivenOff, 1)),
                new Goal(KeyStep,
                    (_, g) => Yes(g.KeyFound)),
                new Goal(TurnStep,
                    (_, g) => Yes(g.Unlocked)),
                new Goal("bring down the watcher with the bow: strike its pupil while the eye is open wide. keep out of its light, or behind a station",
                    (_, g) => Count(g.KeyholeDown, 1)),
                new Goal("make lance II at a resonator (2 scales: drive sluggle off again)",
                    (sim, _) => Yes(sim.HasTool(Tool.LanceTwo))),
            })
        { Reward = new[] { (Supply.Echo, 2) } },

        new Chapter("VI. the way out", "three echoes remember the way back to the world. the islands remember the rest",
            "the beacon burns. the way out is open. the void has one more thing to say",
            new[]
            {
                new Goal("raise an ether sail, sail it (F at the mast) to an island, and open its crystal lock with the bow",
                    (_, g) => Count(g.Islands, 1)),
                new Goal("the void has torn you apart. sail to the island where the other waits, step ashore, and find each other",
                    (_, g) => Count(g.Reunions, 1)),
                new Goal("bring down the eclipse with the bow: strike the sun and the moon to push them together, then strike the dark heart while they are one",
                    (_, g) => Count(g.EclipseDown, 1)),
                new Goal("gather the three echoes of the way out: islands hold them, and some dives",
                    (sim, _) => Count(sim.WayEchoes, 3)),
                new Goal("open all four island shrines (the first, third, fifth and seventh islands you find)",
                    (_, g) => Count(g.Memories, Shores)),
                new Goal("build the beacon",
                    (sim, _) => Yes(sim.HasStation(Station.Beacon))),
            })
        { },

        new Chapter("VII. the divide", "the void will not let them go together. the divide rises between them, a heart for each",
            "both hearts stilled at once, the way theirs beat. nothing stands between them now",
            new[]
            {
                new Goal("bring down the divide with the bow: still both its hearts within ten seconds of each other",
                    (_, g) => Count(g.DivideDown, 1)),
                new Goal("leave the void together (X)",
                    (_, g) => Yes(g.Escaped)),
            })
        { },
    };

    /// <summary>
    /// TakeMemory picks an entry by shore modulo this length.
    /// </summary>
    public static readonly string[] MemoryText =
    {
        "a diner at three in the morning. she laughed at his terrible joke and he decided to stay forever",
        "a motel sign buzzing pink. they counted the stars through the hole in the roof",
        "a car with no destination. her hand out the window, catching the wind",
        "a promise, whispered: if we are ever lost, i will find you. every time",
    };

    // the order in which each shore's pylons are to be lit
    private static readonly int[][] RingOrder =
    {
        new[] { 1, 3, 2 }, new[] { 2, 1, 3 }, new[] { 3, 2, 1 }, new[] { 2, 3, 1 },
    };

    /// <summary>
    /// Count(5, 3) gives (3, 3), so a counter past its goal never shows more than the need; Yes
    /// maps a flag to (0, 1) or (1, 1).
    /// </summary>
    private static (int, int) Count(int have, int need) => (Math.Min(have, need), need);
    private static (int, int) Yes(bool done) => (done ? 1 : 0, 1);

    /// <summary>
    /// index into Chapters. It equals Chapters.Length once the story is finished, and Step copies
    /// it to the shade tier.
    /// </summary>
    public int Index { get; private set; }
    /// <summary>
    /// seconds until the next storm; the first one comes after 360.
    /// </summary>
    public float StormClock { get; private set; } = 360f;
    /// <summary>
    /// seconds of storm still to run; 0 when calm.
    /// </summary>
    public float StormLeft { get; private set; }
    public bool Storming => StormLeft > 0f;
    public int Storms { get; private set; }
    public const float StormEveryMin = 540f, StormEveryMax = 720f, StormLength = 50f;
    /// <summary>
    /// with a fixed seed, a new Saga draws the same sequence of storm gaps.
    /// </summary>
    private readonly Random _weather = new(2112);
    private void StepStorm(VoidSurvival sim, float seconds)
    {
        // the clock to the next storm stands still while a storm runs.
        if (StormLeft > 0f)
        {
            // clamped at 0, so the calm message is queued on the one step that reaches zero.
            StormLeft = MathF.Max(0f, StormLeft - seconds);
            if (StormLeft <= 0f) _events.Enqueue("the storm passes. the void is still again");
        }
        else
        {
            // a step that overshoots zero does not carry the overshoot into the next gap.
            StormClock -= seconds;
            if (StormClock <= 0f)
            {
                StormLeft = StormLength;
                // the next gap is 540 plus up to 180 seconds, so it falls between 540 and just
                // under 720.
                StormClock = StormEveryMin + (float)_weather.NextDouble() * 180f;
                Storms++;
                // integer division raises the shade count with the chapter: Index 0 to 2 summons
                // 2, 3 to 5 summons 3, and 6 summons 4.
                sim.Shades.Summon(sim, 2 + Index / 3);
                _events.Enqueue("an ether storm: debris pours past, and shades ride it in. draw in what you can");
            }
        }
        sim.Debris.Storm = StormLeft > 0f;   // the debris field answers to the same clock
    }
    /// <summary>
    /// raised from outside; goals read these as counters.
    /// </summary>
    public int DebrisDrawn { get; set; }
    public int Berths { get; set; }
    public int LedgeGlows { get; set; }

    public int Islands { get; set; }

    /// <summary>
    /// only stored here and written by Write.
    /// </summary>
    public float PartedDx { get; private set; }
    public float PartedDz { get; private set; }
    public int Reunions { get; private set; }
    /// <summary>
    /// PartedIsle holds -1 while the two are together.
    /// </summary>
    public bool Parted => PartedIsle >= 0;

    // once, when the way out reaches the parting step, the void takes one away
    public bool PartingDue(VoidSurvival sim) =>
        !Parted && Reunions == 0 && NextStep(sim)?.Text.StartsWith("the void has torn") == true;

    /// <summary>
    /// after Part, Parted keeps PartingDue false. After Reunite, Reunions above 0 keeps it false
    /// for good, so the parting happens once.
    /// </summary>
    public void Part(int isle, float dx, float dz)
    {
        PartedIsle = isle;
        PartedDx = dx;
        PartedDz = dz;
        _events.Enqueue("the void tears them apart. one is carried off to a far island. find each other");
    }

    public void Reunite()
    {
        // a reunion without a parting is ignored, so Reunions counts only real reunions.
        if (!Parted) return;
        PartedIsle = -1;
        Reunions++;
        _events.Enqueue("they find each other on the island. whatever the void does, it cannot keep them apart");
    }

    /// <summary>
    /// island numbers whose relic has been taken.
    /// </summary>
    private readonly HashSet<int> _relics = new();

    public int PartedIsle { get; private set; } = -1;
    /// <summary>
    /// Relics counts distinct islands; it picks the letter in TakeRelic and feeds the reading wish.
    /// </summary>
    public bool RelicTaken(int island) => _relics.Contains(island);
    public int Relics => _relics.Count;

    // the letters, each in its writer's own voice
    public static readonly (string Writer, string Text)[] Letters =
    {
        ("ness", "you came into the diner at three in the morning soaked through and ordered pie like it was a dare. i gave you the last slice and you left a twenty and a phone number on a napkin. i kept the napkin. i still have it, somewhere in the void"),
        ("loch", "the first time you laughed at one of my jokes i decided i'd spend the rest of my life trying to do it again. that's the plan. that's still the plan"),
        ("ness", "we took the car with the pink fins and drove until the city was just a glow behind us. you said we'd never go back. you were right. i didn't know it would be like this"),
        ("loch", "they came for us at the motel. i don't know what we took that they wanted so badly. maybe just each other. i'd take it again"),
        ("ness", "the road ended at the sea and the sea wasn't water. you held my hand and said jump. i'd jump anywhere with you. i proved it"),
        ("loch", "if you're reading this you found the last island. i left it here in case the void split us. it did, didn't it. turn round. i'm already on my way"),
    };

    // wishes: each grants its gift once, when it comes true
    public sealed record Wish(string Who, string Text, Func<VoidSurvival, Saga, bool> Done, (Supply, int)[] Gift);

    /// <summary>
    /// checked in array order on every Step. Each wish's index is its bit in WishesGranted, so at
    /// most 32 wishes can fit.
    /// </summary>
    public static readonly Wish[] Wishes =
    {
        new("ness", "a hearth, so we can rest by a fire", (sim, _) => sim.HasStation(Station.Hearth), new[] { (Supply.Echo, 1), (Supply.Glass, 2) }),
        new("loch", "put out twenty-five of them", (sim, _) => sim.Shades.Killed >= 25, new[] { (Supply.Prism, 1), (Supply.Glass, 2) }),
        new("ness", "a sail. i want to feel us move", (sim, _) => sim.HasStation(Station.Sail), new[] { (Supply.Echo, 2) }),
        new("loch", "wings, so you never fall again", (sim, _) => sim.HasTool(Tool.Wings), new[] { (Supply.Glass, 3), (Supply.Ether, 3) }),
        new("ness", "read me three of our letters", (_, g) => g.Relics >= 3, new[] { (Supply.Prism, 2) }),
        new("loch", "drive the serpent off three times", (sim, _) => sim.Beast.DrivenOff >= 3, new[] { (Supply.Scale, 1) }),
        new("ness", "grow the vessel to thirty sections", (sim, _) => sim.TriangleCount + sim.SquareCount >= 30, new[] { (Supply.Glass, 3), (Supply.Echo, 1) }),
    };
    /// <summary>
    /// bit w is set once wish w has paid out.
    /// </summary>
    public int WishesGranted { get; private set; }
    public bool Granted(int wish) => (WishesGranted & (1 << wish)) != 0;

    private void StepWishes(VoidSurvival sim)
    {
        for (int w = 0; w < Wishes.Length; w++)
        {
            // a granted wish is never tested again, so its gift comes only once, even if its
            // condition lapses and holds again.
            if (Granted(w) || !Wishes[w].Done(sim, this)) continue;
            WishesGranted |= 1 << w;
            foreach (var (s, n) in Wishes[w].Gift) sim.Grant(s, n);
            // lists the gift pairs in order as "count name", joined with commas.
            var gift = string.Join(", ", Wishes[w].Gift.Select(g => $"{g.Item2} {Crafting.Name(g.Item1)}"));
            _events.Enqueue($"{Wishes[w].Who}'s wish came true: {Wishes[w].Text} ({gift})");
        }
    }

    // take a relic: a rest, and if it is their letter's island, the letter
    public bool TakeRelic(VoidSurvival sim, int island, out string note)
    {
        // note starts empty so a refused take hands back "".
        note = "";
        // Add fails for an island already taken, and the method returns false before any grant.
        if (!_relics.Add(island)) return false;
        sim.Grant(Supply.Glass, 4);
        sim.Grant(Supply.Echo, 1);
        sim.Grant(Supply.Loosh, 10);
        note = "a relic of the island: 4 glass, 1 echo, 10 loosh";
        // the count after adding picks the letter: the first relic brings Letters[0] and the sixth
        // brings Letters[5]. Any relic after the sixth brings supplies but no letter. The writer
        // "loch" reads as "loch's" and any other writer as "ness's".
        if (_relics.Count <= Letters.Length) note += ". and a letter, in " + (Letters[_relics.Count - 1].Writer == "loch" ? "loch's" : "ness's") + " hand (B to read it)";
        return true;
    }

    // the crystal lock: sail a ship and shoot it. the ring is set; the island wants
    // it glowing at the end, and that never changes. the turn is the mystery.
    public bool LockWaiting { get; private set; }
    /// <summary>
    /// bit c is set while crystal c glows; LockLit tests it.
    /// </summary>
    public int LockMask { get; private set; }
    /// <summary>
    /// LockAsh, LockX and LockZ are kept and saved along with the lock; no logic here reads them.
    /// </summary>
    public int LockAsh { get; private set; }
    public float LockX { get; set; }
    public float LockZ { get; set; }
    /// <summary>
    /// the start mask is chosen by Islands modulo five, so each opened lock moves the next lock to
    /// the next entry.
    /// </summary>
    private static readonly int[] LockStarts = { 1, 5, 11, 18, 6 };
    public bool LockLit(int crystal) => (LockMask & (1 << crystal)) != 0;

    public void BeginLock(int ash, float x, float z)
    {
        // a second BeginLock while one is waiting keeps the current ring and its place.
        if (LockWaiting) return;
        LockWaiting = true;
        LockAsh = ash;
        LockX = x;
        LockZ = z;
        // after five opened islands the starts repeat: the sixth lock starts like the first.
        LockMask = LockStarts[Islands % LockStarts.Length];
    }

    // true when the lock opens: a shot flips a crystal and both its neighbours
    public bool FlipLock(int crystal, out string note)
    {
        note = "";
        // a shot with no lock waiting changes nothing and leaves the note empty.
        if (!LockWaiting) return false;
        // the offsets -1, 0 and +1 wrap around the ring. Shooting crystal 0 flips crystals 4, 0
        // and 1, so a mask of 0 becomes 1 + 2 + 16 = 19.
        for (int d = -1; d <= 1; d++) LockMask ^= 1 << ((crystal + d + LockCrystals) % LockCrystals);
        // the count of set bits is used only in the message.
        int lit = System.Numerics.BitOperations.PopCount((uint)LockMask);
        if (LockMask != LockFull)
        {
            note = $"the ring turns: {lit} of {LockCrystals} lit. each bolt flips a crystal and its two neighbours";
            return false;
        }
        // opening clears the wait and raises Islands, which feeds the chapter VI goal and picks
        // the next start mask.
        LockWaiting = false;
        Islands++;
        note = "the island's lock opens";
        return true;
    }

    /// <summary>
    /// the one boss alive, or null; Step clears it after tallying its fall.
    /// </summary>
    public Boss Boss { get; private set; }
    /// <summary>
    /// each Down counter is raised by Step when a boss of that kind falls; goals and WakeBoss read
    /// them.
    /// </summary>
    public int WardenDown { get; private set; }
    public int ChoirDown { get; private set; }
    public int DivideDown { get; private set; }
    public int EclipseDown { get; private set; }
    public int MothDown { get; private set; }
    public int KeyholeDown { get; private set; }
    public bool KeyFound { get; private set; }
    public bool Unlocked { get; private set; }
    /// <summary>
    /// id of the body carrying the key; set back to 0 once the key is turned.
    /// </summary>
    public int KeyHolder { get; private set; }
    public float KeyholeNear { get; private set; }            // 0 far off, 1 at the vessel's edge
    /// <summary>
    /// chapter V sits at Index 4.
    /// </summary>
    public bool KeyholeHangs => Index == 4 && !Unlocked;

    // the keyhole hangs out in the dark at a fixed angle and comes in to the vessel's edge
    public const float KeyholeAngle = 2.3f;
    /// <summary>
    /// the far end sits at radius 34 and height 9; the near end sits 2.4 past the hull radius.
    /// </summary>
    public const float KeyholeFar = 34f, KeyholeFarHeight = 9f, KeyholeEdge = 2.4f;
    public const float KeyholeComes = 0.1f;               // unit/s: about ten seconds out there
    /// <summary>
    /// radius around the keyhole's current point within which the carrier can turn the key.
    /// </summary>
    public const float KeyTurnReach = 4.5f;

    public void KeyholePoint(VoidSurvival sim, out float x, out float y, out float z)
    {
        // smoothstep eases the approach. At near 0.5, t = 0.25 × 2 = 0.5; at 0.25, t = 0.0625 ×
        // 2.5 ≈ 0.156, so it starts slowly.
        float t = KeyholeNear * KeyholeNear * (3f - 2f * KeyholeNear);   // smoothstep
        // the radius runs from 34 at t = 0 to HullRadius + 2.4 at t = 1, so the end point follows
        // the hull as it grows.
        float r = KeyholeFar + (sim.HullRadius + KeyholeEdge - KeyholeFar) * t;
        x = MathF.Cos(KeyholeAngle) * r;
        // the height eases from 9 down to 3.2.
        y = KeyholeFarHeight + (3.2f - KeyholeFarHeight) * t;
        z = MathF.Sin(KeyholeAngle) * r;
    }

    /// <summary>
    /// sets near to 1 at once, which puts the keyhole at the edge with no approach.
    /// </summary>
    public void GiveKey(int holder) { KeyFound = true; KeyHolder = holder; KeyholeNear = 1f; }

    /// <summary>
    /// unlocks and hangs the watcher at the hull edge with no reach check and no queued message,
    /// unlike TurnKey.
    /// </summary>
    public void OpenKeyhole(VoidSurvival sim)
    {
        KeyFound = true;
        Unlocked = true;
        KeyHolder = 0;
        Boss = new Boss(BossKind.Keyhole, 4242);
        Boss.Hang(KeyholeAngle, sim.HullRadius + KeyholeEdge);
    }

    public bool TurnKey(VoidSurvival sim, VoidSurvival.Body body, out string note)
    {
        note = "";
        // the key turns only once, and only for the carrier, whose body must still be present and
        // not diving.
        if (!KeyFound || Unlocked || body.Id != KeyHolder || body.Gone || body.Diving) return false;
        KeyholePoint(sim, out float kx, out _, out float kz);
        float dx = body.X - kx, dz = body.Z - kz;          // by the keyhole, not by the hull: it moves
        // the squared distance is compared with 4.5² = 20.25. For example, offsets of 3 and 3.5
        // give 9 + 12.25 = 21.25, which is too far.
        if (dx * dx + dz * dz > KeyTurnReach * KeyTurnReach)
        {
            // the message tells a waiting carrier whether the keyhole is still on its way.
            note = KeyholeNear < 1f ? "the keyhole is still coming. wait for it at the edge"
                                    : "closer: stand at the edge, beside the keyhole";
            return false;
        }
        Unlocked = true;
        KeyHolder = 0;
        Boss = new Boss(BossKind.Keyhole, 4242);
        // the eye hangs at the radius where the keyhole stands right now.
        Boss.Hang(KeyholeAngle, MathF.Sqrt(kx * kx + kz * kz));
        note = "the key turns. the keyhole opens, and behind it there is an eye";
        _events.Enqueue("the watcher opens its eye. it pours its light down on the deck: keep out of it, and strike the pupil when it opens wide");
        return true;
    }

    private void StepKey(VoidSurvival sim, float seconds)
    {
        // the debris field reports who took the key; copying the id and zeroing it means each
        // pickup is handled once.
        if (sim.Debris.KeyTakenBy != 0)
        {
            KeyFound = true;
            KeyHolder = sim.Debris.KeyTakenBy;
            sim.Debris.KeyTakenBy = 0;
            _events.Enqueue("the key is found. the keyhole stirs, out in the dark, and comes to meet you");
        }
        // debris is asked to offer the key only while the key is unfound and KeyStep is the next
        // goal.
        sim.Debris.KeyWanted = !KeyFound && NextStep(sim)?.Text == KeyStep;
        if (!KeyFound || Unlocked) return;
        // if the carrier's body is gone, body 1 takes over as carrier.
        if (sim.FindBody(KeyHolder) == null) KeyHolder = 1;      // the holder is gone: the first body carries it
        // at 0.1 per second, near climbs from 0 to 1 in ten seconds and then stays at 1; it moves
        // only between finding and turning the key.
        KeyholeNear = MathF.Min(1f, KeyholeNear + KeyholeComes * seconds);
    }

    public bool Escaped { get; set; }

    /// <summary>
    /// counts taken shrines on any shores, so any two satisfy a need of 2.
    /// </summary>
    public int Memories => BitOperations.PopCount((uint)_taken);
    public Chapter Current => Index < Chapters.Length ? Chapters[Index] : null;
    public bool Finished => Index >= Chapters.Length;
    /// <summary>
    /// gives the ring number 1 to 3 of a pylon. Shore 0 has {1, 3, 2}, so pylon 0 rings first,
    /// pylon 2 second and pylon 1 third.
    /// </summary>
    public static int Rings(int shore, int pylon) => RingOrder[shore % RingOrder.Length][pylon];
    public bool Solved(int shore) => (_solved & (1 << shore)) != 0;
    public bool Taken(int shore) => (_taken & (1 << shore)) != 0;
    public int PylonStep(int shore) => _pylonStep[shore];
    /// <summary>
    /// a pylon shows lit when its ring is at or below the step count, and every pylon shows lit
    /// once the shore is solved.
    /// </summary>
    public bool Lit(int shore, int pylon) => Solved(shore) || Rings(shore, pylon) <= _pylonStep[shore];

    public bool TryEvent(out string text)
    {
        // text is "" when the queue is empty, so callers can loop until this returns false.
        if (_events.Count == 0) { text = ""; return false; }
        text = _events.Dequeue();
        return true;
    }

    public (int, int) Progress(VoidSurvival sim, Goal step) => step.Progress(sim, this);
    /// <summary>
    /// re-runs the goal's delegate on each call; nothing is cached.
    /// </summary>
    public bool Done(VoidSurvival sim, Goal step) { var (n, of) = step.Progress(sim, this); return n >= of; }
    /// <summary>
    /// returns the first goal not yet done, in order, and null when all are done or the story is
    /// finished. Goals after an undone one may already be done.
    /// </summary>
    public Goal NextStep(VoidSurvival sim) => Current?.Steps.FirstOrDefault(s => !Done(sim, s));

    public string LightPylon(int shore, int pylon)
    {
        // a solved shore and an already lit pylon are checked first, and neither resets the count.
        // Shore must be 0 to 3, since _pylonStep has one slot per shore.
        if (Solved(shore)) return "this shrine is open. walk to it";
        if (Lit(shore, pylon)) return "that one is lit";
        // the right pylon is the one whose ring is one past the count. On shore 0, hitting pylon 0
        // and then pylon 2 brings the count to 2; pylon 1 then makes 3 and solves the shore.
        if (Rings(shore, pylon) == _pylonStep[shore] + 1)
        {
            _pylonStep[shore]++;
            if (_pylonStep[shore] < Pylons) return $"the pylon sings ({_pylonStep[shore]} of {Pylons})";
            _solved |= 1 << shore;
            return "the shrine opens. walk into it";
        }
        // any other hit, such as pylon 1 first on shore 0, sets the count back to 0 and all three
        // pylons go dark.
        _pylonStep[shore] = 0;
        return "the pylons go dark. count the rings: one, two, three";
    }

    public bool TakeMemory(VoidSurvival sim, int shore, out string text)
    {
        text = "";
        // the shrine must be solved and not yet taken, so each shore yields its memory once.
        if (!Solved(shore) || Taken(shore)) return false;
        _taken |= 1 << shore;
        sim.Grant(Supply.Glass, 3);
        sim.Grant(Supply.Ether, 3);
        sim.Grant(Supply.Ash, 2);
        sim.Grant(Supply.Loosh, 6);
        text = "a memory: " + MemoryText[shore % MemoryText.Length] + "    (3 glass, 3 ether, 2 ash, 6 loosh)";
        return true;
    }

    public void Step(VoidSurvival sim, float seconds)
    {
        // the shade tier follows the chapter index.
        sim.Shades.Tier = Index;
        StepWishes(sim);
        StepStorm(sim, seconds);
        StepKey(sim, seconds);
        // a while loop, so several chapters whose goals are already met close in one step. Each
        // grants its reward and queues its closing, followed by the next chapter's title and
        // opening.
        while (Current is { } c && c.Steps.All(s => Done(sim, s)))
        {
            foreach (var (s, n) in c.Reward) sim.Grant(s, n);
            _events.Enqueue(c.Closing);
            Index++;
            // nothing is queued after the last chapter closes.
            if (Current is { } next) _events.Enqueue(next.Title + ": " + next.Opening);
        }
        // runs after chapters advance, so the boss for the new chapter's next goal can rise in the
        // same step.
        WakeBoss(sim);
        if (Boss == null) return;
        Boss.Step(sim, seconds);
        // the boss's message is cleared after queuing so the next step does not queue it again.
        if (Boss.Event.Length > 0) { _events.Enqueue(Boss.Event); Boss.Event = ""; }
        // a live boss that is not down stays; the tally below runs once because Boss is then
        // cleared.
        if (!Boss.Down) return;
        if (Boss.Kind == BossKind.Warden) WardenDown++;
        else if (Boss.Kind == BossKind.Choir) ChoirDown++;
        else if (Boss.Kind == BossKind.Moth)
        {
            MothDown++;
            sim.Grant(Supply.Glass, 3);
            sim.Grant(Supply.Echo, 1);
            sim.Grant(Supply.Silk, 3);
            _events.Enqueue("the moth leaves glass where it fell, an echo, and starsilk enough for a sail");
        }
        else if (Boss.Kind == BossKind.Eclipse)
        {
            EclipseDown++;
            sim.Grant(Supply.Core, 1);
            sim.Grant(Supply.Prism, 2);
            _events.Enqueue("the eclipse leaves its heart behind: a second core, and two prisms");
        }
        else if (Boss.Kind == BossKind.Keyhole)
        {
            KeyholeDown++;
            sim.Grant(Supply.Prism, 2);
            sim.Grant(Supply.Echo, 1);
            sim.Grant(Supply.Glass, 3);
            _events.Enqueue("the watcher's eye clouds and falls shut. its lens is left: two prisms, an echo, and glass");
        }
        else DivideDown++;
        Boss = null;
    }

    private void WakeBoss(VoidSurvival sim)
    {
        // only one boss lives at a time, and nothing wakes once the story is finished.
        if (Boss != null || Current is not { } step) return;
        var next = NextStep(sim);
        if (next == null) return;
        // each boss rises only when its own goal is next in its chapter and its Down counter is
        // still 0. The first match returns.
        if (step == Chapters[1] && next == step.Steps[3] && MothDown == 0)
        { Boss = new Boss(BossKind.Moth, 4242); _events.Enqueue("an ash moth rises out of the dark, drawn to your light. break its wings"); return; }
        if (step == Chapters[2] && next == step.Steps[3] && ChoirDown == 0)
        { Boss = new Boss(BossKind.Choir, 4242); _events.Enqueue("the choir rises: three masks, one voice. strike only the one that sings"); return; }
        if (step == Chapters[3] && next == step.Steps[2] && WardenDown == 0)
        { Boss = new Boss(BossKind.Warden, 4242); _events.Enqueue("the warden rises out of the void. break its shields with the lance"); return; }
        // brings the watcher back at the hull edge when the key is turned but no boss lives, for
        // instance when Unlocked was restored without a live boss.
        if (step == Chapters[4] && next == step.Steps[4] && Unlocked && KeyholeDown == 0)
        {
            Boss = new Boss(BossKind.Keyhole, 4242);
            Boss.Hang(KeyholeAngle, sim.HullRadius + KeyholeEdge);
            _events.Enqueue("the keyhole opens on its eye again. keep out of its light");
            return;
        }
        if (step == Chapters[5] && next == step.Steps[2] && EclipseDown == 0)
        { Boss = new Boss(BossKind.Eclipse, 4242); _events.Enqueue("the eclipse rises: a sun and a moon that will not meet. push them together"); return; }
        if (step == Chapters[6] && next == step.Steps[0] && DivideDown == 0)
        { Boss = new Boss(BossKind.Divide, 4242); _events.Enqueue("the divide rises between them. two hearts: still both at once"); }
    }

    /// <summary>
    /// replaces any current boss and queues no message.
    /// </summary>
    public void Summon(BossKind kind) => Boss = new Boss(kind, 4242);

    /// <summary>
    /// clamped to 0..Chapters.Length, where the top value means finished. Counters are left as they
    /// are, so goals of the reached chapter may still be unmet.
    /// </summary>
    public void JumpTo(int chapter) => Index = Math.Clamp(chapter, 0, Chapters.Length);

    /// <summary>
    /// this field order is the format, and Read takes the fields back in exactly this order.
    /// </summary>
    public void Write(BinaryWriter w, VoidSurvival sim)
    {
        w.Write(Index); w.Write(DebrisDrawn); w.Write(Berths); w.Write(LedgeGlows);
        w.Write(Islands); w.Write(LockWaiting); w.Write(LockMask); w.Write(LockAsh); w.Write(LockX); w.Write(LockZ);
        w.Write(StormClock); w.Write(StormLeft); w.Write(Storms);
        w.Write(PartedIsle); w.Write(PartedDx); w.Write(PartedDz); w.Write(Reunions);
        // the relic count comes first so Read knows how many ints follow.
        w.Write(_relics.Count);
        foreach (var r in _relics) w.Write(r);
        w.Write(WardenDown); w.Write(ChoirDown); w.Write(DivideDown); w.Write(Escaped);
        w.Write(_solved); w.Write(_taken);
        // one int per shore.
        foreach (var p in _pylonStep) w.Write(p);
        // values owned by the sim are saved here too, and Read restores them through the sim's
        // setters.
        w.Write(sim.Cores); w.Write(sim.Beast.DrivenOff); w.Write(sim.Prisms);
        // a presence flag comes ahead of the boss data so Read knows whether to expect it.
        w.Write(Boss != null);
        Boss?.Write(w);
        sim.Shades.WriteKinds(w);
    }

    // past Read: the eclipse, the moth, the silk, the wishes, the keyhole. old files simply stop short.
    public void WriteLater(BinaryWriter w, VoidSurvival sim)
    {
        w.Write(EclipseDown);
        w.Write(MothDown);
        w.Write(sim.Silk);
        w.Write(sim.Tonics);
        w.Write(WishesGranted);
        // zeros are written when no boss lives, so the layout stays the same either way.
        w.Write(Boss?.SlamLeft ?? 0f);
        w.Write(Boss?.SlamX ?? 0f);
        w.Write(Boss?.SlamZ ?? 0f);
        sim.WriteRaising(w);
        w.Write(KeyholeDown);
        w.Write(KeyFound);
        w.Write(Unlocked);
        w.Write(KeyHolder);
        w.Write(KeyholeNear);
        w.Write(sim.Debris.KeyPiece);
        w.Write(sim.Debris.KeyTakenBy);
        // a flag, then the eye data only when the live boss is the watcher.
        bool eye = Boss?.Kind == BossKind.Keyhole;
        w.Write(eye);
        if (eye) Boss.WriteEye(w);
    }

    public void ReadLater(BinaryReader r, VoidSurvival sim)
    {
        // EclipseDown is read unconditionally. Each later field is read only while bytes remain,
        // so a shorter stream leaves the remaining values as they were.
        EclipseDown = r.ReadInt32();
        if (r.BaseStream.Position < r.BaseStream.Length) MothDown = r.ReadInt32();
        if (r.BaseStream.Position < r.BaseStream.Length) sim.SetSilk(r.ReadInt32());
        if (r.BaseStream.Position < r.BaseStream.Length) sim.SetTonics(r.ReadInt32());
        if (r.BaseStream.Position < r.BaseStream.Length) WishesGranted = r.ReadInt32();
        if (r.BaseStream.Position < r.BaseStream.Length)
        {
            // the three slam values are read together and dropped when no boss lives.
            float left = r.ReadSingle(), x = r.ReadSingle(), z = r.ReadSingle();
            Boss?.SetSlam(left, x, z);
        }
        if (r.BaseStream.Position < r.BaseStream.Length) sim.ReadRaising(r);
        // the key block is read all together.
        if (r.BaseStream.Position < r.BaseStream.Length)
        {
            KeyholeDown = r.ReadInt32();
            KeyFound = r.ReadBoolean();
            Unlocked = r.ReadBoolean();
            KeyHolder = r.ReadInt32();
            KeyholeNear = r.ReadSingle();
            sim.Debris.KeyPiece = r.ReadInt32();
            sim.Debris.KeyTakenBy = r.ReadInt32();
            if (r.ReadBoolean())
            {
                // eye data for a boss that is not the watcher goes into a throwaway boss, so the
                // read position stays aligned.
                if (Boss?.Kind == BossKind.Keyhole) Boss.ReadEye(r);
                else new Boss(BossKind.Keyhole, 4242).ReadEye(r);
            }
        }
    }

    public void Read(BinaryReader r, VoidSurvival sim)
    {
        // same order as Write.
        Index = r.ReadInt32();
        DebrisDrawn = r.ReadInt32();
        Berths = r.ReadInt32();
        LedgeGlows = r.ReadInt32();
        Islands = r.ReadInt32();
        LockWaiting = r.ReadBoolean();
        LockMask = r.ReadInt32();
        LockAsh = r.ReadInt32();
        LockX = r.ReadSingle();
        LockZ = r.ReadSingle();
        StormClock = r.ReadSingle();
        StormLeft = r.ReadSingle();
        Storms = r.ReadInt32();
        // the debris storm flag is set from the restored storm at once, without waiting for the
        // next Step.
        sim.Debris.Storm = StormLeft > 0f;
        PartedIsle = r.ReadInt32();
        PartedDx = r.ReadSingle();
        PartedDz = r.ReadSingle();
        Reunions = r.ReadInt32();
        // the set is cleared before filling, so a load replaces the relics and does not merge
        // them.
        _relics.Clear();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++) _relics.Add(r.ReadInt32());
        WardenDown = r.ReadInt32();
        ChoirDown = r.ReadInt32();
        DivideDown = r.ReadInt32();
        Escaped = r.ReadBoolean();
        _solved = r.ReadInt32();
        _taken = r.ReadInt32();
        for (int i = 0; i < _pylonStep.Length; i++) _pylonStep[i] = r.ReadInt32();
        sim.SetCores(r.ReadInt32());
        sim.Beast.SetDrivenOff(r.ReadInt32());
        sim.SetPrisms(r.ReadInt32());
        // the fully qualified name reaches the Boss type's static Read rather than the Boss
        // property.
        Boss = r.ReadBoolean() ? global::Zenrolix.Rules.Boss.Read(r) : null;
        sim.Shades.ReadKinds(r);
    }
}
