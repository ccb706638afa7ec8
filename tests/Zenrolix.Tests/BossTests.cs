/*
 * Checks each boss kind's vulnerability rule by calling Boss.Wound with a part index, or -1 for
 * the body, and comparing the message it returns. The message is the player-facing reason a hit
 * did or did not land. Every boss is stepped until Risen before it is struck. The Keyhole tests
 * also step the boss to drive its eye through its states, and the last test checks that a thrown
 * orb reaches the lead.
 */
using System.Linq;
using Zenrolix.Rules;

namespace Zenrolix.Tests;

/// <summary>Each boss kind is hurt only its own way.</summary>
public class BossTests
{
    /// <summary>
    /// Steps a new boss in half-second ticks until Risen. The loop has no step cap.
    /// </summary>
    static Boss Risen(VoidSurvival sim, BossKind kind)
    {
        var boss = new Boss(kind);
        while (!boss.Risen) boss.Step(sim, 0.5f);
        return boss;
    }

    [Fact]
    public void Warden_ShieldsGuardTheCoreAndReturnOnceWhenEnraged()
    {
        var sim = new VoidSurvival();
        var warden = Risen(sim, BossKind.Warden);
        Assert.Equal("the shields take it. break the crystals first", warden.Wound(-1, 100));
        // Each of the three shield crystals breaks to exactly ShieldHealth.
        for (var p = 0; p < 3; p++) Assert.Equal("a shield crystal shatters", warden.Wound(p, Boss.ShieldHealth));
        // Half of max health on the core sets off the enrage, which refills every shield, as the
        // next assert shows. The crystals must then be broken a second time before the killing
        // blow lands.
        Assert.Equal("the warden turns through itself. its shields return", warden.Wound(-1, warden.MaxHealth / 2));
        Assert.All(warden.Parts, p => Assert.Equal(Boss.ShieldHealth, p));
        for (var p = 0; p < 3; p++) warden.Wound(p, Boss.ShieldHealth);
        Assert.Equal("the warden folds into nothing", warden.Wound(-1, warden.MaxHealth));
        Assert.True(warden.Down);
    }

    [Fact]
    public void Choir_OnlyTheSingingMaskIsHurt()
    {
        var sim = new VoidSurvival();
        var choir = Risen(sim, BossKind.Choir);
        var singer = choir.Singing;
        // (singer + 1) % 3 picks one of the two masks that are not singing.
        var silent = (singer + 1) % 3;
        Assert.Equal("that mask is silent. strike the one that sings", choir.Wound(silent, 50));
        // A third of max health cracks the singing mask and moves the song to another mask,
        // leaving two thirds of the boss's health.
        Assert.Equal("a mask cracks and falls silent. listen for the next", choir.Wound(singer, choir.MaxHealth / 3));
        Assert.NotEqual(singer, choir.Singing);
        Assert.Equal(choir.MaxHealth * 2 / 3, choir.Health);
    }

    [Fact]
    public void Eclipse_HeartIsOpenOnlyWhileSunAndMoonAreOne()
    {
        var sim = new VoidSurvival();
        var eclipse = Risen(sim, BossKind.Eclipse);
        Assert.False(eclipse.Eclipsed);
        Assert.Equal("the corona burns the bolt away. bring the sun and moon together", eclipse.Wound(-1, 100));
        // Part 0 is the sun, and each 1-point hit pushes it one step along its path until the
        // eclipse forms.
        Assert.Equal("the sun is pushed along its path", eclipse.Wound(0, 1));
        while (!eclipse.Eclipsed) eclipse.Wound(0, 1);
        // Once eclipsed, the heart takes the full hit, and the message reports the remaining
        // MaxHealth - 100.
        Assert.Equal($"the dark heart {eclipse.MaxHealth - 100}", eclipse.Wound(-1, 100));
    }

    [Fact]
    public void Keyhole_PupilIsHurtOnlyWhileWideAndBlinksWhenStruckHard()
    {
        var sim = new VoidSurvival();
        var eye = Risen(sim, BossKind.Keyhole);
        Assert.Equal(EyeState.Rest, eye.Eye);
        Assert.Equal("the pupil is a pinpoint: the bolt glances off. strike it when it opens wide", eye.Wound(0, 50));
        Assert.Equal("the gold rim takes it. strike the pupil while the eye is open wide", eye.Wound(-1, 50));
        while (eye.Eye == EyeState.Rest) eye.Step(sim, 0.1f);
        // Stepping until the eye leaves Rest opens it wide and turns its beam on the lead.
        Assert.True(eye.Dilated);
        Assert.Equal(sim.Lead.Id, eye.BeamPrey);
        Assert.Equal($"the pupil {eye.MaxHealth - 50}", eye.Wound(0, 50));
        // A StaggerHit on the open pupil makes the eye blink, and a blinking eye refuses further
        // hits.
        Assert.Equal("the eye squeezes shut: its light is cut", eye.Wound(0, Boss.StaggerHit));
        Assert.Equal(EyeState.Blink, eye.Eye);
        Assert.Equal("the eye is shut tight. wait for it to open", eye.Wound(0, 50));
    }

    [Fact]
    public void Keyhole_LightBurnsWhoeverStandsInIt()
    {
        var sim = new VoidSurvival();
        var eye = Risen(sim, BossKind.Keyhole);
        while (!eye.Shining) eye.Step(sim, 0.1f);
        Assert.True(eye.InLight(sim, sim.Lead));
        var health = sim.Lead.Health;
        eye.Step(sim, 0.1f);
        // A single 0.1 s step in the light costs the lead 13 health.
        Assert.Equal(health - 13, sim.Lead.Health);
    }

    [Fact]
    public void Divide_BothHeartsMustBeStilledTogether()
    {
        var sim = new VoidSurvival();
        var divide = Risen(sim, BossKind.Divide);
        Assert.Equal("the divide's body is stone. strike its hearts", divide.Wound(-1, 100));
        var heart = divide.MaxHealth / 2;
        // Stilling one heart and then letting HeartWindow pass brings that heart back at a quarter
        // of max health. Both hearts must therefore fall inside the same window.
        Assert.Equal("loch's heart is still. now the other, quickly", divide.Wound(0, heart));
        divide.Step(sim, Boss.HeartWindow + 0.5f);
        Assert.Equal(divide.MaxHealth / 4, divide.Parts[0]);
        divide.Wound(0, heart);
        Assert.Equal("both hearts are still. the divide falls apart", divide.Wound(1, heart));
        Assert.True(divide.Down);
    }

    [Fact]
    public void Orbs_AreThrownAtTheLivingAndHurtOnArrival()
    {
        var sim = new VoidSurvival();
        var warden = Risen(sim, BossKind.Warden);
        // Steps in 0.05 s ticks, capped at 200, until the lead is first hurt. That first hurt must
        // be exactly one OrbDamage.
        for (var i = 0; i < 200 && sim.Lead.Health == 100; i++) warden.Step(sim, 0.05f);
        Assert.Equal(100 - Boss.OrbDamage, sim.Lead.Health);
    }
}
