/*
 * Checks what building, crafting, dismantling, mending and upkeep refuse. Each test asserts both
 * the boolean result and the exact reason string, so the order in which reasons are reported is
 * part of what is tested. Most tests set up stations, tools, supplies and a free section through
 * the Run helper's Build, Learn, Pay and FreeSection. The last test uses a bare VoidSurvival to
 * check loosh hunger and the gather, generate and chart exchanges.
 */
using System.Linq;
using Zenrolix.Rules;

namespace Zenrolix.Tests;

/// <summary>The deck, the supplies, the stations and the tools: what each refuses, and why.</summary>
public class CraftAndDeckTests
{
    [Fact]
    public void Placing_NeedsFilamentAndAnOpenEdgeInReach()
    {
        var sim = new VoidSurvival();
        // With no filament held, placing fails even at (2, 1), a spot where the job tests place
        // successfully.
        Assert.False(sim.TryPlaceAt(sim.Lead, false, 2f, 1f));
        sim.Grant(Supply.Filament, 1);
        // With filament held, (-2, -1) is still refused, by both preview and placement.
        Assert.False(sim.PreviewAt(sim.Lead, false, -2f, -1f, out _));
        Assert.False(sim.TryPlaceAt(sim.Lead, false, -2f, -1f));
        Assert.False(sim.TryRemoveAt(30f, 30f));
        // Nothing was spent: the six starting sections remain and the single filament is still
        // held.
        Assert.Equal((6, 1), (sim.TileCount, sim.FilamentHeld));
    }

    [Fact]
    public void StationBlock_NamesTheFirstThingMissing()
    {
        var run = new Run();
        var sim = run.Sim;
        // Reasons come in a fixed order: a point off the deck, then the starting hex, then
        // distance, then cost, then an occupied section and the beacon limit.
        Assert.Equal("look at a section", sim.StationBlock(run.Lead, Station.Loom, 30f, 0f, out _));
        Assert.Equal("the starting hex stays open", sim.StationBlock(run.Lead, Station.Loom, 0.5f, 0.2f, out _));
        var (x, z) = run.FreeSection();
        sim.Place(run.Lead, -4f, 0f);
        Assert.Equal("move closer", sim.StationBlock(run.Lead, Station.Loom, x, z, out _));
        sim.Place(run.Lead, x, z);
        // Standing on the free section, the loom's cost is the only thing left to name, and the
        // message lists the shortfall.
        Assert.Equal("need 3 ether, 2 ash", sim.StationBlock(run.Lead, Station.Loom, x, z, out _));
        Assert.False(sim.TryBuildStation(run.Lead, Station.Loom, x, z, out _));
        run.Build(Station.Beacon);
        // The beacon took the free section, so that spot is now occupied. A second free section
        // then reveals the one-beacon limit.
        Assert.Equal("that section already holds a station", sim.StationBlock(run.Lead, Station.Loom, x, z, out _));
        var other = run.FreeSection();
        Assert.Equal("one beacon is enough", sim.StationBlock(run.Lead, Station.Beacon, other.X, other.Z, out _));
    }

    [Fact]
    public void ToolBlock_NamesTheFirstThingMissing()
    {
        var run = new Run();
        var sim = run.Sim;
        // A missing station is reported ahead of both a missing prerequisite tool and a missing
        // cost.
        Assert.Equal("build a workbench first", sim.ToolBlock(Tool.Blade));
        var bench = run.Build(Station.Bench);
        Assert.Equal("learn the ward blade first", sim.ToolBlock(Tool.BladeTwo));
        Assert.Equal("build a resonator first", sim.ToolBlock(Tool.LanceTwo));
        Assert.Equal("need 3 glass, 2 ether", sim.ToolBlock(Tool.Blade));
        run.Pay(Crafting.Tools[Tool.Blade]);
        // An empty string means nothing blocks the tool.
        Assert.Equal("", sim.ToolBlock(Tool.Blade));
        // ToolBlock pays no attention to where the lead stands, but TryLearn with a body refuses
        // unless that body is at the workbench.
        sim.Place(run.Lead, -4f, 0f);
        Assert.False(sim.TryLearn(Tool.Blade, out var why, run.Lead));
        Assert.Equal("stand at the workbench to make it", why);
        sim.Place(run.Lead, bench.X, bench.Z);
        Assert.True(sim.TryLearn(Tool.Blade, out _, run.Lead));
        // Learning the blade spends its exact cost of 3 glass and 2 ether and raises BladeLevel to
        // 1.
        Assert.Equal((1, 0, 0), (sim.BladeLevel, sim.Glass, sim.Ether));
    }

    [Fact]
    public void Recipes_ChainBackToTheDeck()
    {
        // Every station or tool that a recipe names as a prerequisite must itself be a recipe, so
        // each chain ends at a real entry.
        foreach (var recipe in Crafting.Stations.Values.Concat(Crafting.Tools.Values))
        {
            Assert.True(recipe.Needs == Station.None || Crafting.Stations.ContainsKey(recipe.Needs), recipe.Name);
            Assert.True(recipe.NeedsTool == Tool.None || Crafting.Tools.ContainsKey(recipe.NeedsTool), recipe.Name);
        }
        // The lance costs nothing, so its description is the empty string.
        Assert.Equal("", Crafting.Describe(Crafting.Tools[Tool.Lance]));
        Assert.Equal("6 glass, 2 echoes, 3 echoes of the way out, 3 scales", Crafting.Describe(Crafting.Stations[Station.Beacon]));
    }

    [Fact]
    public void Dismantle_GivesBackWhatWasSpentButNotTheHexOrAnOccupiedSection()
    {
        var run = new Run();
        var sim = run.Sim;
        Assert.False(sim.TryDismantle(run.Lead, 0.5f, 0.2f, out var note));
        Assert.Equal("the starting hex holds the vessel together", note);
        var (x, z) = run.FreeSection();
        var her = sim.Join(2);
        sim.Place(her, x, z);
        Assert.False(sim.TryDismantle(run.Lead, x, z, out note));
        Assert.Equal("someone is standing on it", note);
        // Once she steps off the section, dismantling goes ahead and refunds the section's single
        // filament.
        sim.Place(her, 0f, 0f);
        var tiles = sim.TileCount;
        Assert.True(sim.TryDismantle(run.Lead, x, z, out note));
        Assert.Equal("the section comes apart: 1 filament back", note);
        Assert.Equal((tiles - 1, 1), (sim.TileCount, sim.FilamentHeld));
    }

    [Fact]
    public void MendAt_MendsAWornSectionThenPlatesAWholeOne()
    {
        var run = new Run();
        var sim = run.Sim;
        Assert.False(sim.TryMendAt(0.5f, 0.2f, out var why));
        Assert.Equal("learn mend first", why);
        run.Learn(Tool.Mend);
        var (x, z) = run.FreeSection();
        Assert.False(sim.TryMendAt(x, z, out why));
        // A whole, unplated section is offered plating instead, at PlateCost glass.
        Assert.Equal("that section is whole. 2 glass would plate it", why);
        sim.Grant(Supply.Glass, VoidSurvival.PlateCost);
        Assert.True(sim.TryMendAt(x, z, out why));
        // After plating, the pooled SectionHealth equals SectionHealthMax times (TileCount + 2).
        Assert.Equal((1, VoidSurvival.SectionHealthMax * (sim.TileCount + 2)), (sim.PlatedCount, sim.SectionHealth));
        Assert.False(sim.TryMendAt(x, z, out why));
        Assert.Equal("that section is whole and plated", why);
        Assert.False(sim.TryMendAt(30f, 0f, out why));
        Assert.Equal("look at a section", why);

        Assert.True(sim.TryDismantle(run.Lead, x, z, out why));
        // Dismantling a plated section also returns the plate's glass.
        Assert.Equal("the section comes apart: 1 filament, 2 glass back", why);
    }

    [Fact]
    public void Upkeep_HearthSimmersTonicsAndWarmsThoseNearby()
    {
        var run = new Run();
        var sim = run.Sim;
        Assert.False(sim.TryDrink(run.Lead, out var why));
        Assert.Equal("no tonic: a hearth simmers them", why);
        var hearth = run.Build(Station.Hearth);
        Assert.False(sim.TryDrink(run.Lead, out why));
        // With a hearth built but no tonic ready yet, the reason gives the simmer rate and its ash
        // cost.
        Assert.Equal("no tonic yet: the hearth simmers one a minute (2 ash)", why);
        sim.CatchAsh(2);
        sim.TakeLoosh(5);
        sim.Place(run.Lead, hearth.X, hearth.Z);
        sim.Bite(run.Lead, 50);
        sim.Advance(Crafting.TonicEvery);
        Assert.Equal((1, 0), (sim.Tonics, sim.Ash));
        Assert.True(run.Lead.Health > 50 + 25);
        sim.Bite(run.Lead, 60);
        var health = run.Lead.Health;
        Assert.True(sim.TryDrink(run.Lead, out why));
        Assert.Equal((health + Crafting.TonicHeal, 0), (run.Lead.Health, sim.Tonics));
    }

    [Fact]
    public void Hunger_MovingSpendsLooshAndAnEmptyStoreHurts()
    {
        var sim = new VoidSurvival();
        sim.TakeLoosh(1);
        sim.Move(0.5f, 0f);
        sim.Advance(5f);
        // Moving burns the single loosh within five seconds. At zero the store reads Hungry, and
        // the lead has lost exactly HungerDamage.
        Assert.Equal((0, true, 100 - VoidSurvival.HungerDamage), (sim.Loosh, sim.Hungry, sim.Lead.Health));
        Assert.True(sim.TryGather());
        // Generating fails until an ash has been caught, and then yields GenerateYield loosh.
        Assert.False(sim.TryGenerate());
        sim.CatchAsh();
        Assert.True(sim.TryGenerate());
        Assert.Equal(VoidSurvival.GenerateYield, sim.Loosh);
        // Charting needs both ash and ether. A second chart straight after the first fails because
        // the first used them up.
        Assert.False(sim.TryChart());
        sim.CatchAsh();
        sim.CatchEther();
        Assert.True(sim.TryChart());
        Assert.False(sim.TryChart());
    }
}
