/*
 * Holds the fixed data a survival scene draws on: floor points and colours, animation clip and
 * bone names, what each tool puts in the hand, seven room layouts, build and upgrade orders,
 * creature notes and chapter dialogue. It also has a few helpers for drawing the map and small
 * classes that carry per-character state. The map helpers share one MapFrame. ToMap turns world x
 * and z into canvas pixels, OnMap tests a pixel against the canvas with a 40-pixel margin, and
 * DrawArrow paints onto _mapCanvas, so a frame has to be filled in before they are used. Nearly
 * every table here is a readonly static, built once for the class.
 */
using Godot;
using Zenrolix.Rules;
using System;
using System.Collections.Generic;

namespace Zenrolix
{
    public partial class SurvivalScene : Node3D
    {
        /// <summary>
        /// A floor point in x and z. The four DanceTiles below sit at the corners of a 5.2-wide
        /// square centred on it, since (-3.9 + -9.1) / 2 = -6.5 and their x values are -2.6 and
        /// 2.6.
        /// </summary>
        private static readonly Vector2 BoxAt = new(0, -6.5f);

        // --- aboard ship: the four tiles of the dance floor and their colours -----------
        private static readonly Vector2[] DanceTiles = {
            new(-2.6f, -3.9f), new(2.6f, -3.9f), new(2.6f, -9.1f), new(-2.6f, -9.1f)};

        /// <summary>
        /// Four colours, as many as DanceTiles; pairing a colour with a tile by position only holds
        /// while both arrays keep the same length and order.
        /// </summary>
        private static readonly Color[] DanceColours = {
            new(1f, 0.35f, 0.65f), new(0.25f, 0.9f, 0.85f), new(1f, 0.8f, 0.25f),
            new(0.7f, 0.4f, 1f)};

        /// <summary>
        /// A fixed point 6000 units straight below the origin.
        /// </summary>
        private static readonly Vector3 HostBase = new(0, -6000f, 0);

        // --- the rig: clip library and bone wiring ------------------------------------
        private static readonly string[] LocoClips = {
            "idle", "walk", "run", "crouch_idle", "crouch_walk", "jump_air", "adrift"};

        /// <summary>
        /// The jump's start and landing clips; the airborne part, jump_air, is kept in LocoClips
        /// instead.
        /// </summary>
        private static readonly string[] LegShots = {"jump_start", "jump_land"};
        /// <summary>
        /// Eight held poses; every non-empty hold name that Wield uses (hold_lance, hold_blade,
        /// hold_bow, hold_pistol) is found in this list.
        /// </summary>
        private static readonly string[] HoldClips = {
            "hold_staff", "hold_lance", "hold_gun", "hold_pistol", "hold_blade", "hold_bow",
            "tear_open", "tether_reel"};

        /// <summary>
        /// dash and tear_dive appear here and again in Acts, so the same clip names occur in both
        /// lists.
        /// </summary>
        private static readonly string[] TopShots = {"hurt", "dash", "tear_dive"};
        /// <summary>
        /// Strike and action names; every use name in Wield (lance_thrust, blade_swing,
        /// bow_release, pistol_fire, throw) is found in this list.
        /// </summary>
        private static readonly string[] Acts =
        {
            "", "blade_swing", "staff_swing", "lance_thrust", "punch", "bow_release", "gun_fire",
            "pistol_fire", "throw", "build", "craft", "reach", "dash", "tear_dive", "bow_draw",
        };

        // What each thing held asks of the hand, and with which strike while you are using it.
        private static readonly Dictionary<Tool, (string hold, string use)> Wield = new()
        {
            {Tool.Lance, ("hold_lance", "lance_thrust")}, {Tool.LanceTwo, ("hold_lance", "lance_thrust")},
            {Tool.LanceThree, ("hold_lance", "lance_thrust")},
            {Tool.Blade, ("hold_blade", "blade_swing")}, {Tool.BladeTwo, ("hold_blade", "blade_swing")},
            {Tool.Bow, ("hold_bow", "bow_release")}, {Tool.BowTwo, ("hold_bow", "bow_release")},
            {Tool.Portal, ("hold_pistol", "pistol_fire")},
            {Tool.Vow, ("", "throw")}, {Tool.VowTwo, ("", "throw")}, {Tool.Cage, ("", "throw")},
        };

        /// <summary>
        /// Twenty-three bone names from Spine1 upward: five for spine, neck and head, then a
        /// mirrored set of nine for each side running from shoulder through arm, forearm and hand
        /// to the index and thumb joints.
        /// </summary>
        private static readonly string[] UpperBones =
        {
            "Spine1", "Spine2", "Neck", "Head", "HeadTop_End",
            "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand",
            "LeftHandIndex1", "LeftHandIndex2", "LeftHandThumb1", "LeftHandThumb2", "LeftHandThumb3",
            "RightShoulder", "RightArm", "RightForeArm", "RightHand",
            "RightHandIndex1", "RightHandIndex2", "RightHandThumb1", "RightHandThumb2", "RightHandThumb3",
        };

        // What you hold and what your hand does with it. Gear names the little instrument model
        // shown (null when you hold nothing, or empty-handed magic); Hold is the pose while you
        // carry it; Use is the strike while you use it.
        private readonly record struct HandSet(string Gear, string Hold, string Use);

        /// <summary>
        /// Maps fourteen tools to a HandSet. Upgraded tools share their base tool's set (three
        /// lances, two blades, two bows, two vows), and Build and Mend share the reach pose with
        /// the build strike. A null Gear means no instrument model. Pose and strike names here form
        /// their own set, for example lance_hold and lance_fire, where Wield uses hold_lance and
        /// lance_thrust for the same lance.
        /// </summary>
        private static readonly Dictionary<Tool, HandSet> HeldBy = new()
        {
            {Tool.Lance, new("lance", "lance_hold", "lance_fire")},
            {Tool.LanceTwo, new("lance", "lance_hold", "lance_fire")},
            {Tool.LanceThree, new("lance", "lance_hold", "lance_fire")},
            {Tool.Blade, new("blade", "blade_hold", "blade_swing")},
            {Tool.BladeTwo, new("blade", "blade_hold", "blade_swing")},
            {Tool.Bow, new("bow", "bow_hold", "bow_release")},
            {Tool.BowTwo, new("bow", "bow_hold", "bow_release")},
            {Tool.Portal, new("portal_gun", "pistol_hold", "pistol_fire")},
            {Tool.Vow, new("vow", "fist_hold", "throw")},
            {Tool.VowTwo, new("vow", "fist_hold", "throw")},
            {Tool.Build, new(null, "reach", "build")},
            {Tool.Mend, new(null, "reach", "build")},
            {Tool.Cage, new(null, "idle", "throw")},
            {Tool.Tether, new(null, "idle", "cast")},
        };

        /// <summary>
        /// A HandSet for an empty hand: no gear, the idle pose, and a punch as the strike.
        /// </summary>
        private static readonly HandSet Unarmed = new(null, "idle", "punch");
        /// <summary>
        /// Eight instrument model names; the five Gear names used in HeldBy (lance, blade, bow,
        /// portal_gun, vow) are all here, with staff, rifle and pistol besides.
        /// </summary>
        private static readonly string[] GearModels =
            {"lance", "blade", "bow", "portal_gun", "vow", "staff", "rifle", "pistol"};

        // --- the rooms, entered through doors -----------------------------------------
        private static readonly Vector3 RoomEye = new(0, 1.58f, 0.6f);

        // the start room first, then six more built the same way
        private static readonly RoomLayout[] Layouts =
        {
            new()
            {
                // Min and Max bound the floor in x and z; Exit is the same point in all seven
                // rooms, and every Max.Y is 1.8. Each room has five Loot points at height 1, and a
                // ledge whose LedgeLoot sits 1 above LedgeHeight (2.4 gives 3.4 here). It also has
                // two Panels: index 0 at height 1.05, and index 1 at LedgeHeight + 1.05 (3.45
                // here). Each panel faces toward x = 0, Left when it stands at positive x and
                // Right at negative x. A ledge can lie beyond Min and Max: in the second room it
                // runs from x 2.8 to 5.4 against a Max.X of 1.2.
                Min = new Vector2(-4.5f, -13.5f), Max = new Vector2(4.5f, 1.8f), Exit = new Vector3(0, 1.3f, 1.7f),
                Loot = new[] {
                    new Vector3(0, 1f, -5), new Vector3(-2.6f, 1f, -10), new Vector3(2.6f, 1f, -10), new Vector3(0, 1f, -13), new Vector3(-3.5f, 1f, -2)},
                LedgeMin = new Vector2(-4.6f, -13.4f), LedgeMax = new Vector2(-2.6f, -9.8f), LedgeHeight = 2.4f,
                LedgeLoot = new Vector3(-3.6f, 3.4f, -10.6f),
                Panels = new[] {
                    (new Vector3(4.95f, 1.05f, -8.4f), Vector3.Left, 0),
                    (new Vector3(-4.95f, 3.45f, -12.6f), Vector3.Right, 1)},
            },
            new()
            {
                Min = new Vector2(-1.2f, -23f), Max = new Vector2(1.2f, 1.8f), Exit = new Vector3(0, 1.3f, 1.7f),
                Loot = new[] {
                    new Vector3(0, 1f, -6), new Vector3(0, 1f, -12), new Vector3(0, 1f, -18), new Vector3(0, 1f, -22), new Vector3(0.6f, 1f, -9)},
                LedgeMin = new Vector2(2.8f, -15f), LedgeMax = new Vector2(5.4f, -11f), LedgeHeight = 1.8f,
                LedgeLoot = new Vector3(3.6f, 2.8f, -12),
                Panels = new[] {
                    (new Vector3(-1.6f, 1.05f, -8f), Vector3.Right, 0),
                    (new Vector3(5.6f, 2.85f, -13.4f), Vector3.Left, 1)},
            },
            new()
            {
                Min = new Vector2(-6.5f, -11.5f), Max = new Vector2(6.5f, 1.8f), Exit = new Vector3(0, 1.3f, 1.7f),
                Loot = new[] {
                    new Vector3(-3, 1f, -3), new Vector3(3, 1f, -4), new Vector3(-2.5f, 1f, -9), new Vector3(4, 1f, -10), new Vector3(0, 1f, -11)},
                LedgeMin = new Vector2(3.4f, -10.5f), LedgeMax = new Vector2(6.4f, -7.5f), LedgeHeight = 3f,
                LedgeLoot = new Vector3(4.2f, 4f, -8.2f),
                Panels = new[] {
                    (new Vector3(-6.7f, 1.05f, -4f), Vector3.Right, 0),
                    (new Vector3(6.6f, 4.05f, -9.4f), Vector3.Left, 1)},
            },
            new()
            {
                Min = new Vector2(-2.6f, -16f), Max = new Vector2(2.6f, 1.8f), Exit = new Vector3(0, 1.3f, 1.7f),
                Loot = new[] {
                    new Vector3(-1.2f, 1f, -4), new Vector3(1.2f, 1f, -8), new Vector3(-1.2f, 1f, -12), new Vector3(0, 1f, -15), new Vector3(1.4f, 1f, -2)},
                LedgeMin = new Vector2(-4.4f, -14f), LedgeMax = new Vector2(-2.9f, -7f), LedgeHeight = 2.6f,
                LedgeLoot = new Vector3(-3.6f, 3.6f, -9),
                Panels = new[] {
                    (new Vector3(2.75f, 1.05f, -10f), Vector3.Left, 0),
                    (new Vector3(-4.55f, 3.65f, -12.6f), Vector3.Right, 1)},
            },
            new()
            {
                Min = new Vector2(-3f, -18f), Max = new Vector2(3f, 1.8f), Exit = new Vector3(0, 1.3f, 1.7f),
                Loot = new[] {
                    new Vector3(-1.5f, 1f, -5), new Vector3(1.5f, 1f, -9), new Vector3(-1, 1f, -14), new Vector3(1, 1f, -17), new Vector3(0, 1f, -2.5f)},
                LedgeMin = new Vector2(3.6f, -12f), LedgeMax = new Vector2(6f, -9f), LedgeHeight = 2.6f,
                LedgeLoot = new Vector3(4.6f, 3.6f, -10),
                Panels = new[] {
                    (new Vector3(-3.15f, 1.05f, -7f), Vector3.Right, 0),
                    (new Vector3(6.15f, 3.65f, -10.5f), Vector3.Left, 1)},
            },
            new()
            {
                Min = new Vector2(-4.9f, -14f), Max = new Vector2(4.9f, 1.8f), Exit = new Vector3(0, 1.3f, 1.7f),
                Loot = new[] {
                    new Vector3(-3.5f, 1f, -1), new Vector3(3.6f, 1f, -1.2f), new Vector3(-4, 1f, -11), new Vector3(4, 1f, -12.5f), new Vector3(-1, 1f, -6.5f)},
                LedgeMin = new Vector2(5.4f, -8f), LedgeMax = new Vector2(7.4f, -4f), LedgeHeight = 2.6f,
                LedgeLoot = new Vector3(6.4f, 3.6f, -6),
                Panels = new[] {
                    (new Vector3(-5.05f, 1.05f, -8.5f), Vector3.Right, 0),
                    (new Vector3(7.55f, 3.65f, -6f), Vector3.Left, 1)},
            },
            new()
            {
                Min = new Vector2(-5f, -12.5f), Max = new Vector2(5f, 1.8f), Exit = new Vector3(0, 1.3f, 1.7f),
                Loot = new[] {
                    new Vector3(-4, 1f, -1), new Vector3(4, 1f, -1), new Vector3(-4, 1f, -12), new Vector3(4, 1f, -12), new Vector3(0, 1f, -11.5f)},
                LedgeMin = new Vector2(5.6f, -9f), LedgeMax = new Vector2(7.6f, -5f), LedgeHeight = 2.6f,
                LedgeLoot = new Vector3(6.6f, 3.6f, -7),
                Panels = new[] {
                    (new Vector3(-5.15f, 1.05f, -6.5f), Vector3.Right, 0),
                    (new Vector3(7.75f, 3.65f, -7f), Vector3.Left, 1)},
            },
        };

        // --- the vessel bench: eleven stations, in build order -------------------------
        private static readonly Station[] BuildStations =
        {
            Station.Mooring, Station.Sail, Station.Sentinel, Station.Hearth, Station.Bench, Station.Condenser,
            Station.Loom, Station.Resonator, Station.Lantern, Station.Anchor, Station.Beacon,
        };

        /// <summary>
        /// Ink, Dim and Warn use channels from 0 to 1: a pale near-white, a muted grey-blue and a
        /// soft red.
        /// </summary>
        private static readonly Godot.Color Ink = new(0.86f, 0.94f, 0.96f);
        private static readonly Godot.Color Dim = new(0.55f, 0.64f, 0.7f);
        private static readonly Godot.Color Warn = new(1f, 0.55f, 0.6f);

        // --- the upgrade ladder ---------------------------------------------------------
        private static readonly Zenrolix.Rules.Tool[] UpgradePath =
        {
            Tool.Bow, Tool.LanceTwo, Tool.Halo,
            Tool.Blade, Tool.BowTwo, Tool.Vow,
            Tool.Wings, Tool.BladeTwo, Tool.LanceThree,
            Tool.HaloTwo, Tool.VowTwo,
        };

        /// <summary>
        /// Three landmark slugs, in a fixed order.
        /// </summary>
        private static readonly string[] Landmarks = {"diner_sign", "carousel", "ring"};

        /// <summary>
        /// Three 2D offsets whose x alternates -0.1, 0.1, -0.1 while y steps down by 0.12 each
        /// time, from -0.36 to -0.6.
        /// </summary>
        private static readonly Godot.Vector2[] PylonShares =
            {new(-0.1f, -0.36f), new(0.1f, -0.48f), new(-0.1f, -0.6f)};

        /// <summary>
        /// A point 1000 units below the origin.
        /// </summary>
        private static readonly Godot.Vector3 Nowhere = new(0f, -1000f, 0f);

        // what the bar holds at first, and what counts as equipment
        private static readonly Tool[] DefaultBar =
            {Tool.Tether, Tool.Tear, Tool.Build, Tool.Lance, Tool.Mend};

        /// <summary>
        /// Thirteen tools, each a base kind; upgraded variants such as LanceTwo, BowTwo or HaloTwo
        /// are not listed. Every DefaultBar tool appears in this list.
        /// </summary>
        private static readonly Tool[] Equipment =
        {
            Tool.Tether, Tool.Tear, Tool.Build, Tool.Lance, Tool.Bow, Tool.Blade,
            Tool.Vow, Tool.Cage, Tool.Mend, Tool.Portal, Tool.Halo, Tool.Wings, Tool.Paddle,
        };

        /// <summary>
        /// Eleven supply kinds, in a fixed order.
        /// </summary>
        private static readonly Supply[] Materials =
        {
            Supply.WayEcho, Supply.Glass, Supply.Ash, Supply.Ether, Supply.Prism, Supply.Echo,
            Supply.Silk, Supply.Scale, Supply.Core, Supply.Loosh, Supply.Filament,
        };

        /// <summary>
        /// Good is a soft green and Gold a warm pale yellow, on the same 0 to 1 scale as Ink.
        /// </summary>
        private static readonly Godot.Color Good = new(0.55f, 0.95f, 0.75f);
        private static readonly Godot.Color Gold = new(1f, 0.88f, 0.55f);

        // --- the bestiary: what is out in the dark, how to put it out, what it leaves ---
        private static readonly (string slug, string name, string note, string how, string drop)[]
            Bestiary =
            {
                ("shade", "shade", "a small presence of the void. drifts to the nearest of you and bites", "one lance thrust or one arrow", "nothing"),
                ("wraith", "wraith", "bigger, horned, red-eyed. quick, and bites hard (10)", "three thrusts of lance I, two of lance II, one of III", "1 glass"),
                ("mirror", "mirror shade", "a pale twin pair. put out, it splits into two shades", "strike it, then the two it leaves", "1 ether"),
                ("gazer", "gazer", "an eye in a wheel of gold. hangs 8 m off and burns you with a green beam", "hunt it down: arrows, or close in with the lance", "1 prism"),
                ("jilted", "the jilted", "from chapter V, a pair bound by a pink thread, one rose and one teal. put one out and the other pulls it back, at half, unless it too goes out within 2.5 s", "both together: a duet, the vow's leap, or the two of you on one each", "an echo each"),
                ("leech", "leech", "from chapter III. it leaves the two of you alone and goes for the vessel: it clings to an outer section's edge and gnaws it, 35 every 3 s, until the section is gone", "one lance thrust, one arrow or one throw of the vow knocks it off. watch the edges", "1 ash"),
                ("seraph", "seraph", "six eyed wings round a prism heart, from chapter VI. it never bites: it hangs over the others, halves every wound they take and mends them", "strike the seraph first: the gold shells on the others go out with it", "2 echoes and a starsilk"),
                ("sluggle", "sluggle", "the serpent that flies round the vessel and dives on the hull every 5 to 10 minutes", "meet it at the edge with the lance: about 14 hits in one fight drives it off", "a scale each time it is driven off"),
                ("moth", "the ash moth", "the first great thing in the dark, drawn to your light: a moth of ash with an eye-spot on each wing", "with the bow: break an eye-spot, and with that wing torn it sinks; then strike its body", "3 glass, an echo, 3 starsilk"),
                ("choir", "the choir", "three masks on a ring of bells, one voice. only the mask that sings can be hurt", "follow the song with the bow: strike the bright mask", "the end of chapter III"),
                ("warden", "the warden", "a tesseract with an eye, three shield crystals circling it", "with the bow: break the crystals, then the eye. the shields return once", "a warden core: the halo and lance III"),
                ("watcher", "the watcher", "a keyhole hung in the dark. turned with its key, it opens on an eye that pours gold light down on the deck", "with the bow: strike the pupil while the eye is open wide (enough at once shuts it). keep out of its light, or in a station's shadow", "two prisms, an echo, 3 glass"),
                ("eclipse", "the eclipse", "a black heart in a corona, a sun and a moon wheeling round it that will not meet", "strike the sun or the moon to push it along its path; when they are one, strike the dark heart", "a second core, and two prisms"),
                ("divide", "the divide", "a two-faced colossus, a heart for each lover", "with the bow: still both hearts within ten seconds of each other", "the way out"),
            };

        // The arena plan, in metres
        private static readonly Godot.Vector2 BeamFrom = new(-4.8f, -3);
        /// <summary>
        /// The beam runs along z = -3 toward +x, so from BeamFrom at x = -4.8 it reaches the first
        /// MirrorSpot, (2, -3), after 6.8 m.
        /// </summary>
        private static readonly Godot.Vector2 BeamDir = new(1, 0);
        /// <summary>
        /// On the centre line x = 0, 13.2 m along -z.
        /// </summary>
        private static readonly Godot.Vector2 HeartAt = new(0, -13.2f);
        /// <summary>
        /// Neighbouring spots line up: the first two share x = 2, and the second and third share z
        /// = -9.5. The fourth, (-3, -6), shares no coordinate with the third.
        /// </summary>
        private static readonly Godot.Vector2[] MirrorSpots =
            {new(2, -3), new(2, -9.5f), new(0, -9.5f), new(-3, -6)};

        /// <summary>
        /// Two door colours, a light blue and an orange.
        /// </summary>
        private static readonly Godot.Color[] DoorColors =
            {new(0.3f, 0.7f, 1f), new(1f, 0.6f, 0.2f)};

        /// <summary>
        /// Static, so one path is shared by every SurvivalScene instance; it starts as RunSave and
        /// can be reassigned.
        /// </summary>
        private static string SavePath { get; set; } = RunSave;

        // what the two of you say to each other, one strip per chapter
        private static readonly System.ValueTuple<string, string>[][] Whispers =
        {
            new[] {
                ("you're still holding my hand", "i never let go. not once, the whole way down"),
                ("where are we", "somewhere that isn't anywhere. but you're here, so it's somewhere"),
                ("we build, then. a raft out of nothing", "we've done more with less. remember the motel"),
            },
            new[] {
                ("the current's taking us somewhere", "good. anywhere it takes us, it takes us together"),
                ("do you think anyone's looking for us", "i think we're the ones doing the looking now"),
                ("you made a bow out of light", "you made me believe that was a normal thing to do"),
            },
            new[] {
                ("every one of these things was somebody's", "and every room inside is somebody's dream. careful in there"),
                ("that choir. it was singing our song", "then we sang it back louder"),
            },
            new[] {
                ("it guards the way out. it knows we're coming", "let it know. we were never going to be quiet"),
                ("you fought like a saint", "i fought like a sinner. it works better"),
            },
            new[] {
                ("the serpent keeps coming back", "so do we. that's the difference between us and it"),
                ("there's a keyhole out there. just hanging in the dark", "then somewhere there's a key. there always is"),
                ("i'm so tired", "lean on me. i've got your half for a while"),
            },
            new[] {
                ("when it tore us apart i couldn't breathe", "i could hear you the whole time. i just followed it"),
                ("promise me something", "anything"),
                ("if it splits us again", "i'll find you. i'll always find you"),
            },
            new[] {
                ("one more", "one more. and then the whole world, you and me"),
                ("whatever's on the other side", "it's got us in it. that's all i need it to have"),
            },
        };

        // The drawn map's canvas size, the vessel's point at its centre, and pixels per metre.
        private struct MapFrame
        {
            /// <summary>
            /// Canvas size in pixels, and the vessel's world x and z, which ToMap places at the
            /// canvas centre.
            /// </summary>
            public Godot.Vector2 size, vessel;
            /// <summary>
            /// Pixels per metre: doubling it doubles every point's distance from the centre.
            /// </summary>
            public float scale;
        }

        /// <summary>
        /// The point's offset from frame.vessel is scaled and added to half the canvas size, with
        /// world z becoming canvas y. With size (800, 600), vessel (10, -5) and scale 4, world (12,
        /// -3) maps to (400, 300) + (2, 2) × 4 = (408, 308). The frame is passed by ref, so the
        /// struct is not copied.
        /// </summary>
        private Godot.Vector2 ToMap(float x, float z, ref MapFrame frame)
        {
            return frame.size * 0.5f + (new Godot.Vector2(x, z) - frame.vessel) * frame.scale;
        }

        /// <summary>
        /// True when p lies no more than 40 pixels outside the canvas on any side. The bounds are
        /// strict, so exactly -40 or size + 40 counts as off. With size (800, 600), (-39, 300) is
        /// on the map and (841, 300) is off.
        /// </summary>
        private bool OnMap(Godot.Vector2 p, ref MapFrame frame)
        {
            return p.X > -40f && p.Y > -40f && p.X < frame.size.X + 40f && p.Y < frame.size.Y + 40f;
        }

        /// <summary>
        /// from is the tail in canvas pixels and along is the whole shaft as a pixel offset, so its
        /// length sets the arrow's length.
        /// </summary>
        private void DrawArrow(Godot.Vector2 from, Godot.Vector2 along, Godot.Color c, ref MapFrame frame)
        {
            Godot.Vector2 to = from + along;
            // A 2-pixel dashed shaft with 6-pixel dashes, from tail to tip.
            _mapCanvas.DrawDashedLine(from, to, c, 2f, 6f, true);
            // A 10-pixel vector pointing back from the tip along the shaft. Rotated by 0.5 and
            // -0.5 radians, about 29 degrees each way, it gives the two head strokes. If along is
            // zero, Normalized gives a zero vector and both strokes collapse onto the tip.
            Godot.Vector2 b = -along.Normalized() * 10f;
            _mapCanvas.DrawLine(to, to + b.Rotated(0.5f), c, 2f);
            _mapCanvas.DrawLine(to, to + b.Rotated(-0.5f), c, 2f);
        }

        /// <summary>
        /// Animation state kept per character rig. Loco starts at idle, the first LocoClips name.
        /// Hold starts empty, Seq and Health start at -1 rather than 0, HoldAmount at 0, and
        /// BowQuiet at 9.
        /// </summary>
        private sealed class Moves
        {
            public string Loco = "idle";
            public AnimationTree Tree;
            public string Hold = "";
            public int Seq = -1;
            public int Health = -1;
            public float HoldAmount, BowQuiet = 9f;
            public bool WasAir;

            /// <summary>
            /// Queued starts null and QueueIn at 0; they are held side by side with the rest of the
            /// state.
            /// </summary>
            public string Queued;
            public float QueueIn;
        }

        /// <summary>
        /// Walking state: all fields start at their defaults, with Last at the zero vector, Phase
        /// and Speed at 0, and Placed false.
        /// </summary>
        private sealed class Gait
        {
            public Vector3 Last;
            public float Phase, Speed;
            public bool Placed;
        }

        // what the hand is reaching for: take hold, then haul
        private sealed class Grab
        {
            /// <summary>
            /// DebrisId is 0 until set, and Haul and Point start at their defaults.
            /// </summary>
            public int DebrisId;
            public Tether.Haul Haul;
            public Vector3 Point;
        }

        /// <summary>
        /// Nodes for one isle's display. Lights is readonly and created with the object, so it is
        /// never null; the four node fields start null until assigned.
        /// </summary>
        private sealed class IsleShow
        {
            public readonly List<OmniLight3D> Lights = new();
            public Node3D Landmark, Monument, Relic, Root;
        }
    }
}
