/*
 * Tests the weapons, the station defences, the shade kinds and their drops. Every test that uses
 * shades sets Calm first, then summons each shade and moves it by hand to a fixed point. The
 * lance, vow and cage are all aimed along the +X ray from (0, 1, 0), and damage and drops are read
 * back after single calls or short Advance steps.
 */
using System.Linq;
using Zenrolix.Rules;

namespace Zenrolix.Tests;

/// <summary>Shades, the weapons against them, and each boss's own fight.</summary>
public class FightTests
{
    /// <summary>
    /// Summons one shade of the given kind, takes the newest one from the end of All, and moves it
    /// to (x, y, z).
    /// </summary>
    static ShadeSwarm.Shade Summon(VoidSurvival sim, ShadeKind kind, float x, float y, float z)
    {
        sim.Shades.Summon(sim, 1, kind);
        var shade = sim.Shades.All[^1];
        (shade.X, shade.Y, shade.Z) = (x, y, z);
        return shade;
    }

    [Fact]
    public void Bow_LoadsThreeArrowsFromOneLooshAndRefusesWithout()
    {
        var run = new Run();
        var sim = run.Sim;
        Assert.False(sim.TryFireBow(out _, out var why));
        Assert.Equal("make the ether bow at the workbench", why);
        run.Learn(Tool.Bow);
        Assert.False(sim.TryFireBow(out _, out why));
        Assert.Equal("the bow needs loosh", why);
        sim.TakeLoosh(1);
        // One loosh loads ShotsPerLoosh arrows, each dealing BowDamage. The next shot fails
        // because that loosh is used up.
        for (var shot = 0; shot < Crafting.ShotsPerLoosh; shot++)
        {
            Assert.True(sim.TryFireBow(out var damage, out _));
            Assert.Equal(Crafting.BowDamage, damage);
        }
        Assert.False(sim.TryFireBow(out _, out _));
        run.Learn(Tool.BowTwo);
        sim.TakeLoosh(1);
        // Once BowTwo is learned, a shot deals BowTwoDamage.
        Assert.True(sim.TryFireBow(out var sharper, out _));
        Assert.Equal(Crafting.BowTwoDamage, sharper);
    }

    [Fact]
    public void Halo_SoftensEveryBite()
    {
        var run = new Run();
        var sim = run.Sim;
        run.Learn(Tool.Halo);
        sim.Bite(run.Lead, 16);
        // A 16-point bite takes 8 with the halo (100 to 92), and only 6 once HaloTwo is learned
        // (92 to 86).
        Assert.Equal(92, run.Lead.Health);
        run.Learn(Tool.HaloTwo);
        sim.Bite(run.Lead, 16);
        Assert.Equal(86, run.Lead.Health);
    }

    [Fact]
    public void LanceVowAndCage_ReachManyShades()
    {
        var sim = new VoidSurvival();
        sim.Shades.Calm = true;
        var near = Summon(sim, ShadeKind.Wraith, 2f, 1f, 0f);
        Summon(sim, ShadeKind.Wraith, 4f, 1f, 0f);
        Summon(sim, ShadeKind.Wraith, 7f, 1f, 0f);
        Summon(sim, ShadeKind.Wraith, 20f, 1f, 0f);
        // The wraiths at x = 2, 4 and 7 lie within LanceReach + 3 along the ray, but the one at 20
        // does not, so three of the four are struck.
        Assert.Equal(3, sim.Shades.StrikeLine(0f, 1f, 0f, 1f, 0f, 0f, Crafting.LanceReach + 3f, 1, out _));
        Assert.Equal("the bolt runs through 3 of them", sim.Shades.LastStrike);
        Assert.Equal(3, sim.Shades.Chain(0f, 1f, 0f, 1f, 0f, 0f, Crafting.VowRange, Crafting.VowDamage, Crafting.VowLeaps, Crafting.VowLeap).Count);
        // After both the lance and the vow chain, the nearest wraith sits 21 below WraithHealth.
        Assert.Equal(ShadeSwarm.WraithHealth - 21, near.Health);

        // The cage centred at x = 4 holds three wraiths. Over the next second the uncaged one at
        // the end of All moves while the near one stays at x = 2, and the near one moves again
        // only after CageHold has passed.
        Assert.Equal(3, sim.Shades.Cage(4f, 1f, 0f, Crafting.CageReach, Crafting.CageHold));
        var far = sim.Shades.All[^1];
        var farX = far.X;
        sim.Advance(1f);
        Assert.Equal(2f, near.X);
        Assert.NotEqual(farX, far.X);
        sim.Advance(Crafting.CageHold);
        Assert.NotEqual(2f, near.X);
    }

    [Fact]
    public void ShadeKinds_EachFallsItsOwnWayAndLeavesItsDrop()
    {
        var sim = new VoidSurvival();
        sim.Shades.Calm = true;
        var mirror = Summon(sim, ShadeKind.Mirror, 3f, 1f, 0f);
        // A mirror shade struck down splits into two ordinary shades.
        sim.Shades.WoundById(mirror.Id, 100);
        Assert.Equal("the mirror shade shatters into two", sim.Shades.LastStrike);
        Assert.Equal(2, sim.Shades.All.Count(s => s.Kind == ShadeKind.Shade));

        var seraph = Summon(sim, ShadeKind.Seraph, 8f, 1f, 8f);
        var warded = Summon(sim, ShadeKind.Gazer, 9f, 1f, 8f);
        // A gazer beside the seraph is warded, so a 10-point hit reaches it only as 5, as the
        // message shows.
        Assert.True(sim.Shades.Warded(warded));
        sim.Shades.WoundById(warded.Id, 10);
        Assert.Equal($"the seraph wards the gazer ({ShadeSwarm.GazerHealth - 5}). strike the seraph", sim.Shades.LastStrike);
        sim.Shades.WoundById(seraph.Id, 100);
        sim.Shades.WoundById(warded.Id, 100);

        sim.Shades.Summon(sim, 1, ShadeKind.Twin);
        var (one, other) = (sim.Shades.All[^2], sim.Shades.All[^1]);
        // Twins are summoned as a pair whose Partner fields name each other.
        Assert.Equal((other.Id, one.Id), (one.Partner, other.Partner));
        sim.Shades.WoundById(one.Id, 100);
        Assert.Equal("one of the jilted falls. the other is pulling it back: quickly", sim.Shades.LastStrike);
        // Left alone past TwinWindow, the fallen twin comes back at half TwinHealth under a new
        // id, and the survivor's Partner points to that id.
        sim.Advance(ShadeSwarm.TwinWindow + 0.25f);
        var back = sim.Shades.All.Single(s => s.Kind == ShadeKind.Twin && s.Id != other.Id);
        Assert.Equal((ShadeSwarm.TwinHealth / 2, back.Id), (back.Health, other.Partner));

        sim.Advance(0.1f);
        // One more tick collects the drops from the shades killed above: one each of ether, prisms
        // and silk, and three echoes.
        Assert.Equal((1, 1, 1, 2 + 1), (sim.Ether, sim.Prisms, sim.Silk, sim.Echoes));
    }

    [Fact]
    public void Leech_LatchesOnTheHullAndGnawsIt()
    {
        var sim = new VoidSurvival();
        sim.Shades.Calm = true;
        sim.TakeLoosh(10);
        sim.Shades.Summon(sim, 1, ShadeKind.Leech);
        var whole = sim.SectionHealth;
        // Quarter-second ticks, capped at 200, run until the hull first loses health. That loss is
        // one LeechBite, and one leech is counted.
        for (var i = 0; i < 200 && sim.SectionHealth == whole; i++) sim.Advance(0.25f);
        Assert.Equal(whole - ShadeSwarm.LeechBite, sim.SectionHealth);
        Assert.Equal(1, sim.Shades.Leeches);
    }

    [Fact]
    public void Stations_LanternHalvesBitesAndSentinelShoots()
    {
        var run = new Run();
        var sim = run.Sim;
        sim.Shades.Calm = true;
        sim.TakeLoosh(20);
        var post = run.Build(Station.Lantern);
        sim.Place(run.Lead, post.X, post.Z);
        Assert.True(sim.NearLantern(run.Lead.X, run.Lead.Z));
        Summon(sim, ShadeKind.Shade, post.X + 0.5f, ShadeSwarm.HeadHeight, post.Z);
        sim.Advance(ShadeSwarm.BiteInterval);
        // A bite taken beside the lantern costs LanternBite rather than the usual bite.
        Assert.Equal(100 - ShadeSwarm.LanternBite, run.Lead.Health);
        sim.Shades.WoundById(sim.Shades.All[0].Id, 1);

        run.Build(Station.Sentinel);
        var wraith = Summon(sim, ShadeKind.Wraith, 8f, 6f, 0f);
        sim.Advance(Crafting.SentinelEvery);
        // One SentinelEvery later the sentinel has fired a single volley, taking SentinelDamage
        // off the wraith.
        Assert.Single(sim.Volleys);
        Assert.Equal(ShadeSwarm.WraithHealth - Crafting.SentinelDamage, wraith.Health);
    }
}
