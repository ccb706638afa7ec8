/*
 * Checks how a fallen body comes back: raised by another body standing close enough, reformed
 * alone after a wait, or raised by the companion once Companion is set. Each test drives a fresh
 * VoidSurvival only through Bite, Place and Advance.
 */
using Zenrolix.Rules;

namespace Zenrolix.Tests;

/// <summary>Falling, being raised, and reforming.</summary>
public class BodyTests
{
    [Fact]
    public void Raising_IsRefusedOutOfReachAndBrokenOffWhenTheRaiserWalksAway()
    {
        var sim = new VoidSurvival();
        var her = sim.Join(2);
        // A 100-point bite fells the lead from its starting 100 health. The first two raises are
        // tried before anyone has been moved next to the lead.
        sim.Bite(sim.Lead, 100);
        Assert.False(sim.TryRaise(her, sim.Lead));
        Assert.False(sim.TryRaise(sim.Lead, her));
        sim.Place(her, 0f, 0.57735026f);
        Assert.True(sim.TryRaise(her, sim.Lead));
        // A second raise while one is already under way is refused.
        Assert.False(sim.TryRaise(her, sim.Lead));
        // Walking the raiser away before RaiseTime passes breaks the raise: RaisedBy drops back to
        // 0 and the lead stays fallen.
        sim.Place(her, -1.8f, 0f);
        sim.Advance(1f);
        Assert.Equal((0, true), (sim.Lead.RaisedBy, sim.Lead.Gone));
    }

    [Fact]
    public void Fallen_ReformAfterAWaitWhenNoOneCanLiftThem()
    {
        var sim = new VoidSurvival();
        sim.Bite(sim.Lead, 100);
        Assert.False(sim.CanBeLifted(sim.Lead));
        Assert.False(sim.NessRaises(sim.Lead));
        sim.Place(sim.Lead, 0f, 0f);
        sim.Advance(VoidSurvival.ReformTime);
        Assert.Equal((VoidSurvival.ReformHealth, VoidSurvival.StartX), (sim.Lead.Health, sim.Lead.X));

        sim.Companion = true;
        sim.Bite(sim.Lead, 100);
        Assert.Equal(VoidSurvival.FallenWait, sim.ReformAfter(sim.Lead));
        Assert.True(sim.NessRaises(sim.Lead));
        Assert.Equal(VoidSurvival.NessId, sim.Lead.RaisedBy);
        sim.Advance(VoidSurvival.RaiseTime);
        Assert.Equal((VoidSurvival.RaiseHealth, true), (sim.Lead.Health, sim.Lead.WasRaised));
    }
}
