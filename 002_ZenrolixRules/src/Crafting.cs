// Crafting: what the stations and tools cost, written as data, in one place so the
// cost of the game can be read and tested on its own.
namespace Zenrolix.Rules;

using System.Collections.Generic;

/// <summary>
/// One recipe: what it is, what it does, and what it costs. Name/Does/Why are the words
/// the player reads; Needs is the station it must stand at (None = the deck); NeedsTool
/// the tool it must be made from; Cost the loosh and materials, paid by the crafter.
/// </summary>
public sealed record Recipe(
    string Name,
    string Does,
    string Why,
    Station Needs,
    Tool NeedsTool,
    params (Supply Kind, int Count)[] Cost
);

/// <summary>
/// Holds the game's crafting numbers and the recipe tables. Several recipe Does texts build their
/// wording from these constants through interpolation, so changing a constant changes what the
/// player reads. Describe and Name turn a recipe's Cost into readable text. The two dictionaries,
/// Stations and Tools, are built once, when the class is first used, and are exposed read-only.
/// </summary>
public static class Crafting
{
    /// <summary>
    /// Station-wide distances and times here are float, and counts and damage are int. Interpolated
    /// texts use the :0 format, which rounds to a whole number, so 2.8 would display as "3".
    /// </summary>
    public const float StationReach = 5.0f;
    /// <summary>
    /// With LoomEther, this fills the loom text: "spins 1 filament from 2 ether every 20 s".
    /// </summary>
    public const float LoomInterval = 20.0f;
    public const int LoomEther = 2;
    /// <summary>
    /// With CondenserYield, this fills the condenser text: "turns 1 ash into 4 loosh every 15 s".
    /// </summary>
    public const float CondenserInterval = 15.0f;
    public const int CondenserYield = 4;
    public const float LanternRange = 6.0f;
    /// <summary>
    /// Dive cost in loosh without a rift anchor. AnchoredDiveToll is the anchored cost, and only
    /// that value appears in the anchor text, so each anchored dive costs 5 loosh less (12 against
    /// 7).
    /// </summary>
    public const int DiveToll = 12;
    public const int AnchoredDiveToll = 7;
    /// <summary>
    /// The lance tiers go 25, 40 and 60. Each tier's Does text shows its own constant: lance, lance
    /// II and lance III.
    /// </summary>
    public const int LanceDamage = 25;
    public const int LanceTwoDamage = 40;
    public const int LanceThreeDamage = 60;
    /// <summary>
    /// Shown in the lance text through {LanceReach:0} as "5 m".
    /// </summary>
    public const float LanceReach = 5.0f;
    /// <summary>
    /// The bow text shows 15, and the prism bow text shows BowTwoDamage as 25.
    /// </summary>
    public const int BowDamage = 15;
    public const int BowTwoDamage = 25;
    /// <summary>
    /// Blade and blade II damage (20 and 35) and reach (3 and 4 m) all appear in their recipe
    /// texts.
    /// </summary>
    public const int BladeDamage = 20;
    public const int BladeTwoDamage = 35;
    public const float BladeReach = 3.0f;
    public const float BladeTwoReach = 4.0f;
    /// <summary>
    /// The arc values are not interpolated into any text. The blade II text says "both sides" in
    /// words.
    /// </summary>
    public const float BladeArc = 0.5f;
    public const float BladeTwoArc = 0.0f;
    /// <summary>
    /// Shown in the bow text as "1 loosh per 3 arrows". The 1 is a literal, so only the arrow count
    /// follows this constant.
    /// </summary>
    public const int ShotsPerLoosh = 3;
    public const float BenchReach = 4.0f;
    public const float MastReach = 2.8f;
    /// <summary>
    /// The sentinel text writes "every 2.5 s" as a literal and formats only SentinelReach and
    /// SentinelDamage. A change here must therefore also be made by hand in that string.
    /// </summary>
    public const float SentinelEvery = 2.5f;
    public const float SentinelReach = 12.0f;
    public const int SentinelDamage = 15;
    /// <summary>
    /// The cage text formats CageReach, CageHold and CageEvery as "4 m", "3 s" and "8 s". CageRange
    /// does not appear in it.
    /// </summary>
    public const float CageReach = 4.0f;
    public const float CageHold = 3.0f;
    public const float CageEvery = 8.0f;
    public const float CageRange = 20.0f;
    /// <summary>
    /// The vow and vow II texts format damage and leap distance from these. Both texts give the
    /// number of shades in words, so changing VowLeaps or VowTwoLeaps does not change those words.
    /// </summary>
    public const int VowDamage = 20;
    public const int VowLeaps = 2;
    public const float VowLeap = 6.0f;
    public const int VowTwoDamage = 30;
    public const int VowTwoLeaps = 3;
    public const float VowTwoLeap = 8.0f;
    public const float VowRange = 16.0f;
    /// <summary>
    /// The hearth text takes all three hearth values, giving "within 5 m of it, each of you heals 2
    /// every 2 s".
    /// </summary>
    public const float HearthReach = 5.0f;
    /// <summary>
    /// The tonic values do not appear in any recipe text in this class.
    /// </summary>
    public const float TonicEvery = 60.0f;
    public const int TonicAsh = 2;
    public const int TonicMax = 3;
    public const int TonicHeal = 40;
    public const float HearthEvery = 2.0f;
    public const int HearthHeal = 2;

    /// <summary>"3 ether, 1 ash" for a recipe's cost.</summary>
    public static string Describe(Recipe recipe)
    {
        // The list keeps the Cost tuples in their declared order, so the text lists supplies in
        // the order the recipe was written.
        var parts = new List<string>();
        // A recipe declared with no cost arguments gets an empty params array, as with the lance.
        // For it the loop adds nothing and Describe returns an empty string. With Bench, (Ether,
        // 3) and (Ash, 1) become "3 ether" and "1 ash".
        foreach (var (kind, count) in recipe.Cost)
            parts.Add($"{count} {Name(kind)}");
        // Joining with ", " adds no trailing separator. The beacon gives "6 glass, 2 echoes, 3
        // echoes of the way out, 3 scales".
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Six kinds get fixed display names, some of them plural, such as "scales", or different
    /// words, such as "starsilk". Every other kind falls back to its enum name lower-cased with the
    /// invariant culture, so Ether becomes "ether" in any locale. A new Supply member therefore
    /// shows its own lower-cased name until a case is added here.
    /// </summary>
    public static string Name(Supply kind) => kind switch
    {
        Supply.WayEcho => "echoes of the way out",
        Supply.Echo => "echoes",
        Supply.Scale => "scales",
        Supply.Core => "warden core",
        Supply.Prism => "prism",
        Supply.Silk => "starsilk",
        _ => kind.ToString().ToLowerInvariant(),
    };

    /// <summary>The stations: how each is made and what it does.</summary>
    public static readonly IReadOnlyDictionary<Station, Recipe> Stations =
        new Dictionary<Station, Recipe>
        {
            [Station.Bench] = new Recipe(
                Name: "workbench",
                Does: "where tools and equipment are made",
                Why: "mend, the portal gun and other gear can only be made standing at one",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Ether, 3), (Supply.Ash, 1)),
            [Station.Mooring] = new Recipe(
                Name: "void anchor",
                Does: "drop it (U) and the vessel holds still against the current; U again weighs it",
                Why: "the current carries you off. drop the anchor to stay by an island while you go ashore",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Ether, 4), (Supply.Ash, 2), (Supply.Filament, 1)),
            [Station.Sentinel] = new Recipe(
                Name: "sentinel",
                Does: $"every 2.5 s it shoots the nearest shade within {SentinelReach:0} m for {SentinelDamage}",
                Why: "the vessel defends itself while you work, dive, or sail; build several to ring the deck",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Glass, 4), (Supply.Ether, 2), (Supply.Echo, 1)),
            [Station.Sail] = new Recipe(
                Name: "ether sail",
                Does: "a sail of starsilk on a glass mast: take its sheet at the mast (F) and it carries the vessel the way you look, even against the current. U at the mast furls or sets it",
                Why: "no more going only where the current goes: the islands, the shrines, the one who waits",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Silk, 3), (Supply.Glass, 2), (Supply.Ether, 3)),
            [Station.Hearth] = new Recipe(
                Name: "hearth",
                Does: $"a heart-shaped flame: within {HearthReach:0} m of it, each of you heals {HearthHeal} every {HearthEvery:0} s",
                Why: "a way to mend between fights without spending loosh, and a place to come back to together",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Glass, 2), (Supply.Ash, 3), (Supply.Echo, 1)),
            [Station.Loom] = new Recipe(
                Name: "loom",
                Does: $"spins 1 filament from {LoomEther} ether every {LoomInterval:0} s",
                Why: "filament grows the deck, and the deck holds every station",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Ether, 3), (Supply.Ash, 2)),
            [Station.Condenser] = new Recipe(
                Name: "condenser",
                Does: $"turns 1 ash into {CondenserYield} loosh every {CondenserInterval:0} s",
                Why: "loosh feeds you, charges the lance and pays for dives",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Glass, 2), (Supply.Ash, 2)),
            [Station.Lantern] = new Recipe(
                Name: "ward lantern",
                Does: "halves shade bites near it",
                Why: "shades come in waves; stand by the lantern to outlast them",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Glass, 3), (Supply.Ether, 2)),
            [Station.Resonator] = new Recipe(
                Name: "resonator",
                Does: "lets the mind sharpen the lance into lance II",
                Why: "lance II hits sluggle harder and faster",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Glass, 2), (Supply.Echo, 1)),
            [Station.Anchor] = new Recipe(
                Name: "rift anchor",
                Does: $"dives cost {AnchoredDiveToll} loosh and the tether reaches debris twice as far",
                Why: "more dives for less loosh: more echoes, sooner",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Glass, 3), (Supply.Echo, 2)),
            [Station.Beacon] = new Recipe(
                Name: "beacon",
                Does: "calls the way out; then leaving costs 24 loosh",
                Why: "the only way out of the void",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Glass, 6), (Supply.Echo, 2), (Supply.WayEcho, 3), (Supply.Scale, 3)),
        };

    /// <summary>
    /// The tools: how each is made and what it does.
    /// </summary>
    public static readonly IReadOnlyDictionary<Tool, Recipe> Tools =
        new Dictionary<Tool, Recipe>
        {
            [Tool.Paddle] = new Recipe(
                Name: "paddle",
                Does: "a blade of light on a long haft: click at the deck's edge to stroke the vessel along your look. against an island's ground it pushes hard",
                Why: "the current goes where it likes and sometimes runs you aground. the paddle steers a little and pushes you off",
                Needs: Station.None,
                NeedsTool: Tool.None,
                (Supply.Filament, 1), (Supply.Ether, 2)),
            [Tool.Lance] = new Recipe(
                Name: "lance",
                Does: $"a knight's lance of light: a close thrust, {LanceDamage} a hit, {LanceReach:0} m reach, free",
                Why: "your weapon from the start. for what reaches you: shades, sluggle at the hull",
                Needs: Station.None,
                NeedsTool: Tool.None),
            [Tool.Vow] = new Recipe(
                Name: "the vow",
                Does: $"two linked rings of gold thrown along your look: the first shade they meet takes {VowDamage}, then they leap to two more within {VowLeap:0} m and come home to your hand. no loosh",
                Why: "late waves come in numbers and keep their distance; the vow finds three at once",
                Needs: Station.Bench,
                NeedsTool: Tool.Blade,
                (Supply.Scale, 1), (Supply.Prism, 2), (Supply.Glass, 2)),
            [Tool.Bow] = new Recipe(
                Name: "ether bow",
                Does: $"arrows of light at range: {BowDamage} a hit, 1 loosh per {ShotsPerLoosh} arrows",
                Why: "the lance only reaches what is close. bosses, island locks and far pylons need the bow",
                Needs: Station.Bench,
                NeedsTool: Tool.None,
                (Supply.Glass, 2), (Supply.Ether, 2), (Supply.Filament, 1)),
            [Tool.Mend] = new Recipe(
                Name: "mend",
                Does: "repairs the section you look at (1 ether); plates a whole one (2 glass, triple life)",
                Why: "sluggle gnaws the hull; mend keeps the deck under your feet",
                Needs: Station.Bench,
                NeedsTool: Tool.None,
                (Supply.Glass, 1), (Supply.Ether, 2)),
            [Tool.Portal] = new Recipe(
                Name: "portal gun",
                Does: "click a pale panel for the first door, another for the second; walk through",
                Why: "inside debris, glows sit on ledges you cannot walk to. the portal gun reaches them",
                Needs: Station.Bench,
                NeedsTool: Tool.None,
                (Supply.Glass, 4), (Supply.Ether, 2), (Supply.Echo, 1)),
            [Tool.Wings] = new Recipe(
                Name: "starsilk wings",
                Does: "worn by both of you: jump again in the air (Space twice), and hold Space to glide down slowly",
                Why: "ledges, islands' edges, and the gaps between them; and a fall off the deck caught",
                Needs: Station.Bench,
                NeedsTool: Tool.None,
                (Supply.Silk, 2), (Supply.Glass, 2), (Supply.Echo, 1)),
            [Tool.Cage] = new Recipe(
                Name: "tesseract cage",
                Does: $"a small hypercube thrown along your look: every shade within {CageReach:0} m of where it lands is held still for {CageHold:0} s, no moving, no biting. {CageEvery:0} s to fold back",
                Why: "the late waves come wide and many; the cage holds them while you strike",
                Needs: Station.Bench,
                NeedsTool: Tool.Portal,
                (Supply.Prism, 2), (Supply.Echo, 2), (Supply.Glass, 2)),
            [Tool.VowTwo] = new Recipe(
                Name: "the eternal vow (vow II)",
                Does: $"the rings remade with the eclipse's light: {VowTwoDamage} a shade, leaping through four within {VowTwoLeap:0} m of each other",
                Why: "the last waves come thick and wide; the eternal vow keeps up with them",
                Needs: Station.Bench,
                NeedsTool: Tool.Vow,
                (Supply.Scale, 1), (Supply.Prism, 3), (Supply.Echo, 2)),
            [Tool.BowTwo] = new Recipe(
                Name: "prism bow (bow II)",
                Does: $"arrows edged with prism: {BowTwoDamage} a hit, and quicker to draw",
                Why: "the bosses wear long lives; the prism bow brings them down in fewer arrows",
                Needs: Station.Bench,
                NeedsTool: Tool.Bow,
                (Supply.Prism, 2), (Supply.Glass, 2), (Supply.Echo, 1)),
            [Tool.LanceTwo] = new Recipe(
                Name: "lance II",
                Does: $"{LanceTwoDamage} a thrust, faster",
                Why: "brings sluggle down in fewer fights, for its scales",
                Needs: Station.Resonator,
                NeedsTool: Tool.Lance,
                (Supply.Scale, 2), (Supply.Echo, 2)),
            [Tool.Blade] = new Recipe(
                Name: "ward blade",
                Does: $"a sweep of light: every shade within {BladeReach:0} m in front takes {BladeDamage}. costs nothing to swing",
                Why: "the lance costs loosh and hits one at a time. when they swarm you, the blade cuts them all",
                Needs: Station.Bench,
                NeedsTool: Tool.None,
                (Supply.Glass, 3), (Supply.Ether, 2)),
            [Tool.BladeTwo] = new Recipe(
                Name: "ward blade II, the prism edge",
                Does: $"a wider sweep ({BladeTwoReach:0} m, both sides) for {BladeTwoDamage}",
                Why: "wraiths and mirror shades come in numbers late in the story. the prism edge clears them",
                Needs: Station.Bench,
                NeedsTool: Tool.Blade,
                (Supply.Prism, 3), (Supply.Glass, 2)),
            [Tool.Halo] = new Recipe(
                Name: "halo",
                Does: "armour: a ring of light over both your heads that halves every bite and blast",
                Why: "the divide hits hard. the halo is how you live through it",
                Needs: Station.Bench,
                NeedsTool: Tool.None,
                (Supply.Core, 1), (Supply.Glass, 3), (Supply.Ether, 2)),
            [Tool.HaloTwo] = new Recipe(
                Name: "halo II, the crown",
                Does: "armour: only a third of every bite and blast gets through",
                Why: "the divide and the late waves hit hardest; the crown is how both of you stand through them",
                Needs: Station.Bench,
                NeedsTool: Tool.Halo,
                (Supply.Scale, 2), (Supply.Prism, 2), (Supply.Echo, 1)),
            [Tool.LanceThree] = new Recipe(
                Name: "lance III, the ascended lance",
                Does: $"{LanceThreeDamage} a thrust, and it runs through every shade within its reach on the line",
                Why: "the strongest weapon in the void, for the last fight",
                Needs: Station.Resonator,
                NeedsTool: Tool.LanceTwo,
                (Supply.Core, 1), (Supply.Scale, 2), (Supply.Echo, 2)),
        };
}
