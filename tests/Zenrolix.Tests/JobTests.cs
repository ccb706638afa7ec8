/*
 * Runs each rules job, R1 to R11, end to end through the calls the survival scene makes. The Run
 * helper holds a VoidSurvival together with its saga, sea, loosh field, current and passage. Each
 * test builds its own run, sets up prerequisites with Build, Learn, Pay, Grant and Grow, then
 * advances time in fixed ticks, usually with a cap, and asserts the stores, the counts and the
 * notes players see. Shoot aims a bow shot from the deck the way the scene does.
 */
using System;
using System.Linq;
using Zenrolix.Rules;

namespace Zenrolix.Tests;

/// <summary>One test a rules job, R1 to R11, through the calls the survival scene makes.</summary>
public class JobTests
{
    [Fact]
    public void R1_DeckIsGrownWornAndRepaired()
    {
        var run = new Run();
        var sim = run.Sim;
        sim.Shades.Calm = true;
        sim.Grant(Supply.Filament, 2);
        // The preview reports the triangle that would be placed, centred here at x = 3, and the
        // deck has 7 vertices before anything is placed.
        Assert.True(sim.PreviewAt(run.Lead, false, 2f, 1f, out var tri));
        Assert.Equal(3f, tri.Cx, 3);
        Assert.Equal(7, sim.VertexCount);
        Assert.True(sim.TryPlaceAt(run.Lead, false, 2f, 1f));
        Assert.True(sim.TryPlaceAt(run.Lead, true, 2f, -1f));
        // The six starting sections plus the new triangle make seven triangles, and the square
        // uses up the second filament.
        Assert.Equal((7, 1, 0), (sim.TriangleCount, sim.SquareCount, sim.FilamentHeld));
        Assert.True(sim.WardActive);
        // Run.Centre gives the centre of the newest tile, the square, so removing at that point
        // takes the square back off.
        Run.Centre(sim.Tiles()[^1], out var sx, out var sz);
        Assert.True(sim.TryRemoveAt(sx, sz));
        Assert.Equal(0, sim.SquareCount);

        sim.TakeLoosh(500);
        // With loosh held, one-second ticks, capped at 700, run until the pooled section health
        // first drops. Exactly one section then sits at half wear.
        for (var i = 0; i < 700 && sim.SectionHealth == 7 * VoidSurvival.SectionHealthMax; i++) sim.Advance(1f);
        Assert.Equal(0.5f, sim.Tiles().Single(t => t.Wear < 1f).Wear);
        // With the ward active, the platform has lost exactly WardedPlatformAfflictionDamage.
        Assert.Equal(100 - VoidSurvival.WardedPlatformAfflictionDamage, sim.PlatformIntegrity);
        sim.CatchEther();
        // A single ether repairs every section and restores the platform to 100 in one call.
        Assert.True(sim.TryRepair(run.Lead));
        Assert.All(sim.Tiles(), t => Assert.Equal(1f, t.Wear));
        Assert.Equal((0, 100), (sim.Ether, sim.PlatformIntegrity));
    }

    [Fact]
    public void R2_GatheringAndUpkeepFillTheStores()
    {
        var run = new Run();
        var sim = run.Sim;
        Assert.True(sim.TryGather(run.Lead));
        // The filament on the deck can be gathered only once. After FilamentRespawn it is back,
        // and two are held.
        Assert.False(sim.TryGather(run.Lead));
        sim.Advance(VoidSurvival.FilamentRespawn);
        Assert.True(sim.FilamentPresent);
        Assert.Equal(2, sim.FilamentHeld);

        run.Build(Station.Loom);
        run.Build(Station.Condenser);
        sim.CatchEther(2);
        sim.CatchAsh();
        // One LoomInterval spends the 2 ether and the ash, adding one filament and CondenserYield
        // loosh.
        sim.Advance(Crafting.LoomInterval);
        Assert.Equal((3, 0, 0, Crafting.CondenserYield), (sim.FilamentHeld, sim.Ether, sim.Ash, sim.Loosh));
    }

    [Fact]
    public void R3_BenchIsBuiltAToolMadeAtItAndTakenDown()
    {
        var run = new Run();
        var sim = run.Sim;
        Assert.False(sim.CanAfford(Crafting.Stations[Station.Bench]));
        var bench = run.Build(Station.Bench);
        Assert.Equal("need 1 glass, 2 ether", sim.ToolBlock(Tool.Mend));
        run.Pay(Crafting.Tools[Tool.Mend]);
        sim.Place(run.Lead, bench.X, bench.Z);
        Assert.True(sim.TryLearn(Tool.Mend, out var why, run.Lead), why);
        Assert.True(sim.HasTool(Tool.Mend));
        Assert.Equal("known already", sim.ToolBlock(Tool.Mend));

        // Dismantling the bench refunds 3 ether and 1 ash and removes the station.
        Assert.True(sim.TryDismantle(run.Lead, bench.X, bench.Z, out var note));
        Assert.Equal("the workbench comes apart: 3 ether, 1 ash back", note);
        Assert.Equal((false, 3, 1), (sim.HasStation(Station.Bench), sim.Ether, sim.Ash));
    }

    [Fact]
    public void R4_WaveComesInBitesAndIsCutDownForDrops()
    {
        var run = new Run();
        var sim = run.Sim;
        sim.TakeLoosh(50);
        // The first wave arrives after FirstWave seconds with FirstCount shades.
        sim.Advance(ShadeSwarm.FirstWave);
        Assert.Equal((1, ShadeSwarm.FirstCount), (sim.Shades.Waves, sim.Shades.All.Count));
        // Quarter-second ticks, capped at 80, run until the first bite, which costs BiteDamage.
        for (var i = 0; i < 80 && run.Lead.Health == 100; i++) sim.Advance(0.25f);
        Assert.Equal(100 - ShadeSwarm.BiteDamage, run.Lead.Health);

        var shade = sim.Shades.All.First(s => s.Target == run.Lead.Id);
        var lx = run.Lead.X;
        var lz = run.Lead.Z;
        // The lance is thrust from the lead's head height straight at a shade that targets the
        // lead, and the single strike kills it.
        Assert.True(sim.Shades.TryStrike(lx, ShadeSwarm.HeadHeight, lz, shade.X - lx, shade.Y - ShadeSwarm.HeadHeight, shade.Z - lz,
            Crafting.LanceReach, out _, out var struck, sim.LanceThrust));
        Assert.Equal((shade.Id, 1), (struck, sim.Shades.Killed));

        foreach (var rest in sim.Shades.All.ToList()) sim.Shades.WoundById(rest.Id, 1);
        run.Learn(Tool.Blade);
        sim.Shades.Summon(sim, 1, ShadeKind.Wraith);
        var wraith = sim.Shades.All[^1];
        (wraith.X, wraith.Y, wraith.Z) = (run.Lead.X + 2f, 1f, run.Lead.Z);
        var glass = sim.Glass;
        // A blade sweep along +X reaches the wraith placed two units away. The first sweep leaves
        // it at 20, and the second kills it and drops one glass.
        Assert.Equal(1, sim.Sweep(run.Lead, 1f, 0f, out var note));
        Assert.Equal("the wraith staggers (20)", note);
        sim.Sweep(run.Lead, 1f, 0f, out note);
        Assert.Equal("the wraith comes apart", note);
        Assert.Equal(glass + 1, sim.Glass);
    }

    [Fact]
    public void R5_AshMothRisesFallsAndPaysOut()
    {
        var run = new Run();
        var (sim, saga) = (run.Sim, run.Saga);
        sim.Shades.Calm = true;
        // After JumpTo(1) and these builds, one saga step brings in a moth boss, which is then
        // stepped until risen.
        saga.JumpTo(1);
        run.Build(Station.Loom);
        run.Build(Station.Condenser);
        run.Learn(Tool.Bow);
        saga.Step(sim, 0.1f);
        var moth = saga.Boss;
        Assert.Equal(BossKind.Moth, moth.Kind);
        while (!moth.Risen) saga.Step(sim, 0.5f);

        // While its wings are whole, a shot at the body hits part -1, and the body is shielded.
        Assert.Equal(-1, Shoot(moth, moth.X, moth.Y, moth.Z));
        Assert.Equal("its wings shield it. break an eye-spot first", moth.Wound(-1, 25));
        moth.PartPoint(0, out var wx, out var wy, out var wz);
        // PartPoint gives the position of part 0, so a shot aimed there strikes that wing's
        // eye-spot.
        Assert.Equal(0, Shoot(moth, wx, wy, wz));
        Assert.Equal("a wing tears away. it sinks: strike its body now", moth.Wound(0, Boss.WingHealth));
        Assert.Equal(-1, Shoot(moth, moth.X, moth.Y, moth.Z));
        Assert.Equal("the ash moth comes apart into the dark", moth.Wound(-1, moth.MaxHealth));

        var (glass, silk) = (sim.Glass, sim.Silk);
        // The next saga step clears the fallen boss, counts one moth down, and pays out 3 glass
        // and 3 silk.
        saga.Step(sim, 0.1f);
        Assert.Null(saga.Boss);
        Assert.Equal((1, glass + 3, silk + 3), (saga.MothDown, sim.Glass, sim.Silk));
    }

    /// <summary>The part a bow shot from the deck at this point strikes, as the scene aims it.</summary>
    internal static int Shoot(Boss boss, float x, float y, float z)
    {
        // Aims from (0, 1.35, 0) along the normalised vector to the given point, with a 60-unit
        // range, and returns the part struck.
        var (dx, dy, dz) = (x, y - 1.35f, z);
        var len = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        Assert.True(boss.TryHit(0f, 1.35f, 0f, dx / len, dy / len, dz / len, 60f, out _, out var part));
        return part;
    }

    [Fact]
    public void R6_DebrisIsHauledTornOpenDivedAndLooted()
    {
        var run = new Run();
        var sim = run.Sim;
        sim.TakeLoosh(30);
        // An occupied piano is placed ten units along the hook ray, with DebrisField.MirrorRoom
        // passed as its last argument.
        var id = sim.Debris.Place(DebrisShape.Piano, true, true, 10f, 1f, 0f, DebrisField.MirrorRoom);
        Assert.True(sim.Debris.TryHook(sim, run.Lead, 0f, 1f, 0f, 1f, 0f, 0f, out _, out var note));
        Assert.Equal("the tether draws in a grand piano", note);
        for (var i = 0; i < 100 && sim.Debris.Find(id).State != DebrisState.Parked; i++) sim.Debris.Step(sim, 0f, 0f, 0f, 0.1f);
        // Parking raises one event for body 1, the lead, telling it how to look inside.
        Assert.True(sim.Debris.TryEvent(out var who, out note));
        Assert.Equal((1, "the grand piano waits by you. hold T (or the tear) to look inside"), (who, note));

        // The tear opens when held. It commits once Open, and after Reset it refuses to commit
        // until it is held open again.
        var tear = new Tear();
        while (!tear.Open) tear.Step(true, 0.05f);
        Assert.True(tear.TryCommit());
        while (!tear.Full) tear.Step(true, 0.05f);
        tear.Reset();
        Assert.False(tear.TryCommit());
        Assert.True(sim.Debris.TryDive(sim, run.Lead, id, out var host, out note));
        // Diving takes DiveToll loosh, marks the lead as diving, and counts one dive.
        Assert.Equal((30 - Crafting.DiveToll, true, 1), (sim.Loosh, run.Lead.Diving, sim.Debris.Dives));
        // Taking every loot item from the host yields two prisms. Surfacing then ends the dive and
        // leaves no host.
        foreach (var loot in host.Loot) Assert.True(sim.Debris.TryTake(sim, run.Lead, loot.Id, out _));
        Assert.Equal(2, sim.Prisms);
        Assert.True(sim.Debris.Surface(run.Lead));
        Assert.False(run.Lead.Diving);
        Assert.Empty(sim.Debris.Hosts);
    }

    [Fact]
    public void R7_VesselMakesLandfallAndTheTetherTakesLoosh()
    {
        var run = new Run();
        // A tether cast from (0, 0.5, 0) in the same argument order the program uses brings in 8
        // loosh, 1 ether and 1 ash, reaches 2 units along, and credits all of it to the stores.
        var haul = Tether.Pull(run.Sim, run.Sea, run.Loosh, 0f, 0.5f, 0f, 0f, 0f, -1f, 0f, run.Lead);
        Assert.Equal((8, 1, 1), (haul.Loosh, haul.Ether, haul.Ash));
        Assert.Equal(2f, haul.Along, 0);
        Assert.Equal((8, 1, 1), (run.Sim.Loosh, run.Sim.Ether, run.Sim.Ash));

        // Trimmed to (0, 2) with the sail set, the push is SailForce along the second axis only.
        run.Current.Trim(0f, 2f);
        run.Current.SailSet = true;
        Assert.Equal((0f, EtherCurrent.SailForce), run.Current.Push(true));
        run.Sea.Settle(360f, 0f);
        // Ten seconds of drift from x = 360 carry the vessel farther out, where an isle is found
        // that gives 3 ash and no shrine.
        run.Sea.Drift(0f, 0f, false, run.Sim.HullRadius, 0f, 10f);
        Assert.True(run.Sea.VesselX > 360f);
        Assert.True(run.Sea.TryDiscover(run.Sea.VesselX, run.Sea.VesselZ, out var ash, out var discovery, out var shrine, out _));
        Assert.Equal((3, 0, 1), (ash, shrine, run.Sea.IslesFound));
        // Hearing that discovery moves the passage to the IsleDiscovery beat.
        run.Passage.Hear(discovery);
        Assert.Equal(EtherSea.IsleDiscovery, run.Passage.Beat);
        // The ground at x = 430 tops out at a height of 3.4.
        Assert.True(run.Sea.Ground(430f, 0f, out var top, out _));
        Assert.Equal(3.4f, top, 3);

        var sources = run.Loosh.Count;
        // Advancing by one SpawnGap adds exactly one loosh source.
        run.Loosh.Advance(LooshField.SpawnGap, 0f, 0f, 0f, 0f, 2f, 0f);
        Assert.Equal(sources + 1, run.Loosh.Count);
    }

    [Fact]
    public void R8_BeastHuntsTheExposedIsDrivenOffAndTheFallenAreRaised()
    {
        var run = new Run();
        var sim = run.Sim;
        sim.Shades.Calm = true;
        sim.TakeLoosh(10);
        // Twelve units out, within 4.5 s the beast is hunting the lead and has bitten it once.
        sim.Place(run.Lead, 12f, 0f);
        sim.Advance(4.5f);
        Assert.Equal((Zenrolix.Rules.Zenrolix.Mood.Hunting, 1), (sim.Beast.Current, sim.Beast.TargetId));
        Assert.Equal(100 - Zenrolix.Rules.Zenrolix.BiteDamage, run.Lead.Health);
        // EncounterWound drives the beast off, returning 0 and paying one scale. A MaxHealth wound
        // then returns 4, and the beast is no longer present.
        Assert.Equal(0, sim.WoundZenrolix(Zenrolix.Rules.Zenrolix.EncounterWound));
        Assert.Equal((Zenrolix.Rules.Zenrolix.Mood.Recoiling, 1, 1), (sim.Beast.Current, sim.Beast.DrivenOff, sim.Scales));
        Assert.Equal(4, sim.WoundZenrolix(Zenrolix.Rules.Zenrolix.MaxHealth));
        Assert.False(sim.Beast.Present);

        var her = sim.Join(2);
        // Both bodies are placed close together so the raise that follows is in reach.
        sim.Place(run.Lead, 1f, 0.57735026f);
        sim.Place(her, 0f, 0.57735026f);
        sim.Bite(run.Lead, 100);
        Assert.True(run.Lead.Gone);
        Assert.Equal(VoidSurvival.FallenWait, sim.ReformAfter(run.Lead));
        Assert.True(sim.TryRaise(her, run.Lead));
        sim.Advance(VoidSurvival.RaiseTime);
        Assert.Equal((false, true, VoidSurvival.RaiseHealth), (run.Lead.Gone, run.Lead.WasRaised, run.Lead.Health));
    }

    [Fact]
    public void R9_FirstChapterClosesAndTheNextOpens()
    {
        var run = new Run();
        var (sim, saga) = (run.Sim, run.Saga);
        // The first step counts sections, 6 of 8 at the start, and Grow(2) completes it.
        Assert.Equal((6, 8), saga.Progress(sim, saga.Current.Steps[0]));
        run.Grow(2);
        run.Learn(Tool.Paddle);
        run.Build(Station.Bench);
        saga.DebrisDrawn = 3;
        Assert.All(saga.Current.Steps, s => Assert.True(saga.Done(sim, s)));
        var (glass, loosh) = (sim.Glass, sim.Loosh);
        // With every step done, one saga step closes chapter one and pays 2 glass and 6 loosh. It
        // queues two events: the closing line first, then the next chapter's opening.
        saga.Step(sim, 0.1f);
        Assert.Equal((1, glass + 2, loosh + 6), (saga.Index, sim.Glass, sim.Loosh));
        Assert.True(saga.TryEvent(out var closing));
        Assert.Equal(Saga.Chapters[0].Closing, closing);
        Assert.True(saga.TryEvent(out var opening));
        Assert.StartsWith("II. the current: ", opening);
        Assert.Equal("build a loom: it spins filament from ether", saga.NextStep(sim).Text);
    }

    [Fact]
    public void R10_RunIsSavedAndLoadedBack()
    {
        var run = new Run();
        var (sim, saga) = (run.Sim, run.Saga);
        sim.Join(2);
        run.Build(Station.Hearth);
        sim.CatchAsh(2);
        run.Learn(Tool.Wings);
        sim.Grant(Supply.Core, 1);
        sim.Grant(Supply.Prism, 2);
        sim.WoundZenrolix(Zenrolix.Rules.Zenrolix.EncounterWound);
        sim.Shades.Summon(sim, 2, ShadeKind.Gazer);
        saga.JumpTo(2);
        saga.BeginLock(3, 5f, 6f);
        saga.Summon(BossKind.Warden);
        run.Current.AnchorDown = true;
        // Eight hundred ticks of 0.1 s run the sim and the saga together, so the hearth has
        // simmered tonics before the save.
        for (var i = 0; i < 800; i++) { sim.Advance(0.1f); saga.Step(sim, 0.1f); }
        Assert.True(sim.Tonics > 0);

        var data = run.Save();
        var back = new Run();
        back.Load(data);
        // Saving the loaded run must give back the same bytes, which holds only if everything
        // written is read back in the same order.
        Assert.Equal(data, back.Save());
        Assert.Equal((2, true, true, BossKind.Warden), (back.Sim.Bodies.Count, back.Sim.HasStation(Station.Hearth), back.Sim.HasTool(Tool.Wings), back.Saga.Boss.Kind));
        Assert.Equal((sim.Tonics, 1, 2, true), (back.Sim.Tonics, back.Sim.Beast.DrivenOff, back.Saga.Index, back.Current.AnchorDown));
    }

    [Fact]
    public void R11_TwoBodiesJoinMoveAreHurtAndLeave()
    {
        var sim = new VoidSurvival();
        var her = sim.Join(2);
        // Joining with an id that is already present returns the same body.
        Assert.Same(her, sim.Join(2));
        Assert.Equal((VoidSurvival.PartnerX, VoidSurvival.PartnerZ), (her.X, her.Z));
        sim.Move(her, 0.5f, 0f);
        Assert.True(sim.Inside(her));
        sim.Bite(her, 30);
        sim.Mend(her, 10);
        // The bite of 30 and the mend of 10 leave her at 80, and the lead is untouched.
        Assert.Equal((80, 100), (her.Health, sim.Lead.Health));
        // The lead cannot leave. A joined body can, and after leaving it is gone from both
        // FindBody and Bodies.
        Assert.False(sim.Leave(VoidSurvival.LeadId));
        Assert.True(sim.Leave(2));
        Assert.Null(sim.FindBody(2));
        Assert.Single(sim.Bodies);
    }
}
