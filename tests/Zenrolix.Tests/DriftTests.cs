/*
 * Tests the debris field, the sea and the passage out. Debris is placed at a known point on a
 * tether aimed along +X from (0, 1, 0), hooked, then stepped in 0.1 s ticks until it parks or is
 * gone. Each test then dives into, seals or breaks the debris and checks the notes and stores that
 * result.
 */
using System.Linq;
using Zenrolix.Rules;

namespace Zenrolix.Tests;

/// <summary>Debris, the sea and the way out: what is refused, and what an open piece gives.</summary>
public class DriftTests
{
    /// <summary>
    /// Places a teapot six units along the hook ray, with occupied deciding whether something waits
    /// inside. It then hooks the teapot and steps the field, capped at 100 steps, until the piece
    /// parks, and returns its id.
    /// </summary>
    static int Parked(Run run, bool occupied)
    {
        var sim = run.Sim;
        var id = sim.Debris.Place(DebrisShape.Teapot, true, occupied, 6f, 1f, 0f);
        Assert.True(sim.Debris.TryHook(sim, run.Lead, 0f, 1f, 0f, 1f, 0f, 0f, out _, out _));
        for (var i = 0; i < 100 && sim.Debris.Find(id).State != DebrisState.Parked; i++) sim.Debris.Step(sim, 0f, 0f, 0f, 0.1f);
        return id;
    }

    [Fact]
    public void Dive_TollThatCannotBePaidIsRefusedAndAnAnchorLowersIt()
    {
        var run = new Run();
        var sim = run.Sim;
        var id = Parked(run, true);
        // Only AnchoredDiveToll loosh is held, which is short of the full 12-loosh toll. The dive
        // is refused and nothing is taken.
        sim.TakeLoosh(Crafting.AnchoredDiveToll);
        Assert.False(sim.Debris.TryDive(sim, run.Lead, id, out _, out var note));
        Assert.Equal("the dive costs 12 loosh", note);
        Assert.Equal(Crafting.AnchoredDiveToll, sim.Loosh);
        run.Build(Station.Anchor);
        // Building the anchor lowers the dive toll to AnchoredDiveToll and sets DebrisReach to 2.
        Assert.Equal((Crafting.AnchoredDiveToll, 2f), (sim.DiveToll, sim.DebrisReach));
        Assert.True(sim.Debris.TryDive(sim, run.Lead, id, out _, out _));
        Assert.Equal(0, sim.Loosh);
        // Once the dive has taken place, nothing is left waiting in that piece.
        Assert.False(sim.Debris.TryDive(sim, run.Lead, id, out _, out note));
        Assert.Equal("nothing waits there", note);
    }

    [Fact]
    public void Seal_CrumblesAnEmptyPieceAndTheHullHoldsThree()
    {
        var run = new Run();
        var sim = run.Sim;
        var full = Parked(run, true);
        var empty = Parked(run, false);
        // A third parked piece fills the three places beside the hull. The next hook still returns
        // true, but its note says there is no room.
        Parked(run, false);
        Assert.False(sim.Debris.TryDive(sim, run.Lead, empty, out _, out var note));
        Assert.Equal("it is empty inside", note);
        // Sealing a piece with something inside returns false, and the note explains why.
        Assert.False(sim.Debris.TrySeal(sim, full, out note));
        Assert.Equal("the tear seals. something is still inside", note);
        sim.Debris.Place(DebrisShape.Duck, true, false, 6f, 1f, 0f);
        Assert.True(sim.Debris.TryHook(sim, run.Lead, 0f, 1f, 0f, 1f, 0f, 0f, out _, out note));
        Assert.Equal("no room beside the hull. open what waits first", note);
        // Sealing the empty teapot crumbles it into one glass.
        Assert.True(sim.Debris.TrySeal(sim, empty, out note));
        Assert.Equal(("the empty teapot crumbles to 1 glass", 1), (note, sim.Glass));
    }

    [Fact]
    public void OpenPiece_BreaksIntoWhatItGives()
    {
        var run = new Run();
        var sim = run.Sim;
        var note = "";
        for (var n = 0; n < 3; n++)
        {
            // A cake placed this way is broken open rather than parked. The loop waits until Find
            // returns null, and the note read last is the third cake's.
            var id = sim.Debris.Place(DebrisShape.Cake, false, false, 6f, 1f, 0f);
            Assert.True(sim.Debris.TryHook(sim, run.Lead, 0f, 1f, 0f, 1f, 0f, 0f, out _, out _));
            for (var i = 0; i < 100 && sim.Debris.Find(id) != null; i++) sim.Debris.Step(sim, 0f, 0f, 0f, 0.1f);
            Assert.True(sim.Debris.TryEvent(out _, out note));
        }
        // Three cakes drawn leave 2 loosh and 5 ash in the stores, while the note lists only the
        // last cake's haul.
        Assert.Equal((3, 2, 5), (sim.Debris.Drawn, sim.Loosh, sim.Ash));
        Assert.Equal("the wedding cake breaks into 2 glass, 2 loosh, 2 filament", note);
    }

    [Fact]
    public void Field_FillsAtOnceAndDriftsWithTheCurrent()
    {
        var sim = new VoidSurvival();
        // The very first step fills the field with DebrisField.Afloat pieces at once.
        sim.Debris.Step(sim, 0f, 0f, 0f, 0.1f);
        Assert.Equal(DebrisField.Afloat, sim.Debris.All.Count);
        var piece = sim.Debris.All[0];
        var x = piece.X;
        // With the vessel at rest, another step still moves a piece, so the current is what
        // carries it.
        sim.Debris.Step(sim, 0f, 0f, 0f, 1f);
        Assert.NotEqual(x, piece.X);
    }

    [Fact]
    public void Passage_LeavingNeedsTheBeaconAndItsToll()
    {
        var run = new Run();
        Assert.False(run.Passage.TryLeave(run.Sim));
        run.Build(Station.Beacon);
        // With the beacon built, holding one loosh less than LeaveCost is refused. The exact cost
        // succeeds, spends every loosh, and sets the beat to Left, after which leaving again is
        // refused.
        run.Sim.TakeLoosh(Passage.LeaveCost - 1);
        Assert.False(run.Passage.TryLeave(run.Sim));
        run.Sim.TakeLoosh(1);
        Assert.True(run.Passage.TryLeave(run.Sim));
        Assert.Equal((Passage.Left, 0), (run.Passage.Beat, run.Sim.Loosh));
        Assert.False(run.Passage.TryLeave(run.Sim));
    }

    [Fact]
    public void Sea_HoldsTheVesselOffTheShoreAndTheAnchorHoldsIt()
    {
        var sea = new EtherSea();
        // Settled 30 units inside x = 430 and drifting with a hull radius of 4, the vessel runs
        // aground and is held no farther out than the bound computed in the next assert.
        sea.Settle(430f - 30f, 0f);
        sea.Drift(0f, 0f, false, 4f, 0f, 1f);
        Assert.True(sea.Aground);
        Assert.True(sea.VesselX <= 430f - 40f * 0.98f - 4f * 0.85f + 0.01f);
        sea.Settle(0f, 0f);
        // With the anchor down, five seconds of drift leave the vessel exactly where it was
        // settled.
        sea.Drift(0f, 0f, true, 4f, 0f, 5f);
        Assert.Equal((0f, 0f), (sea.VesselX, sea.VesselZ));
    }
}
