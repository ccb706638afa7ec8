/*
 * Exercises the saga's puzzles and events, mostly through a fresh Run, so building, learning and
 * diving act on the same sim the saga reads. Tests check both the text notes the saga returns and
 * the counters it changes. Several drain queued lines with TryEvent after stepping. The last two
 * write a run's binary save: one cuts the stream short to check that loading stops early, and one
 * checks that the keyhole boss's eye survives a save and load.
 */
using System.IO;
using System.Linq;
using Zenrolix.Rules;

namespace Zenrolix.Tests;

/// <summary>The saga's threads: shrines, locks, the key, parting, relics, wishes, storms.</summary>
public class SagaTests
{
    [Fact]
    public void Pylons_OutOfOrderGoDarkInOrderOpenTheShrine()
    {
        var run = new Run();
        var saga = run.Saga;
        // Sorting pylon indices by their ring count for shrine 1 gives the order the test treats
        // as correct. Lighting order[2] straight after order[0] skips one, so all pylons go dark.
        var order = Enumerable.Range(0, Saga.Pylons).OrderBy(p => Saga.Rings(1, p)).ToArray();
        Assert.Equal("the pylon sings (1 of 3)", saga.LightPylon(1, order[0]));
        Assert.Equal("that one is lit", saga.LightPylon(1, order[0]));
        Assert.Equal("the pylons go dark. count the rings: one, two, three", saga.LightPylon(1, order[2]));
        Assert.False(saga.TakeMemory(run.Sim, 1, out _));
        // After going dark, lighting every pylon in ring order from the start solves the shrine.
        foreach (var p in order) saga.LightPylon(1, p);
        Assert.True(saga.Solved(1));
        Assert.True(saga.TakeMemory(run.Sim, 1, out var memory));
        Assert.StartsWith("a memory: " + Saga.MemoryText[1], memory);
        // The memory is given only once, and the totals are 1 memory, 3 glass and 6 loosh on a
        // fresh run.
        Assert.False(saga.TakeMemory(run.Sim, 1, out _));
        Assert.Equal((1, 3, 6), (saga.Memories, run.Sim.Glass, run.Sim.Loosh));
    }

    [Fact]
    public void Lock_OpensWhenEveryCrystalIsLit()
    {
        var saga = new Saga();
        Assert.False(saga.FlipLock(0, out _));
        saga.BeginLock(3, 10f, 20f);
        Assert.True(saga.LockWaiting);
        // Flipping crystal 0 turns it and its two neighbours, leaving the ring at 2 of 5 lit.
        Assert.False(saga.FlipLock(0, out var note));
        Assert.Equal("the ring turns: 2 of 5 lit. each bolt flips a crystal and its two neighbours", note);
        var opened = false;
        // 32 covers every subset of the five crystals. Each pass restarts the lock so the flips
        // begin from the same layout, then flips each crystal whose bit is set until one subset
        // opens it.
        for (var set = 0; set < 32 && !opened; set++)
        {
            saga.BeginLock(3, 10f, 20f);
            for (var c = 0; c < Saga.LockCrystals && !opened; c++)
                if ((set & 1 << c) != 0) opened = saga.FlipLock(c, out note);
        }
        Assert.True(opened);
        Assert.Equal(("the island's lock opens", 1, false), (note, saga.Islands, saga.LockWaiting));
    }

    [Fact]
    public void Key_IsFoundInADiveAndTurnedAtTheKeyhole()
    {
        var run = new Run();
        var (sim, saga) = (run.Sim, run.Saga);
        sim.Shades.Calm = true;
        saga.JumpTo(4);
        run.Learn(Tool.Halo);
        // A wound of EncounterWound plus one saga step moves the saga to the key step and makes
        // the debris field want the key.
        sim.WoundZenrolix(Zenrolix.Rules.Zenrolix.EncounterWound);
        saga.Step(sim, 0.1f);
        Assert.Equal(Saga.KeyStep, saga.NextStep(sim).Text);
        Assert.True(sim.Debris.KeyWanted);
        // A single debris step puts the key piece in the field: a sealed, occupied clock.
        sim.Debris.Step(sim, 0f, 0f, 0f, 0.1f);
        var key = sim.Debris.Find(sim.Debris.KeyPiece);
        Assert.Equal((DebrisShape.Clock, true, true), (key.Shape, key.Sealed, key.Occupied));

        Assert.True(sim.Debris.TryHook(sim, run.Lead, 0f, key.Y, 0f, key.X, 0f, key.Z, out _, out _));
        // At most 100 steps of 0.1 seconds are allowed for the hooked key to reach the parked
        // state before diving.
        for (var i = 0; i < 100 && key.State != DebrisState.Parked; i++) sim.Debris.Step(sim, 0f, 0f, 0f, 0.1f);
        sim.TakeLoosh(Crafting.DiveToll);
        Assert.True(sim.Debris.TryDive(sim, run.Lead, key.Id, out var host, out _));
        Assert.Equal(Supply.Key, host.Loot[0].Kind);
        Assert.True(sim.Debris.TryTake(sim, run.Lead, DebrisField.KeyLoot, out var note));
        Assert.Equal("the key: gold, ornate, warm in your hand. carry it to the keyhole", note);
        sim.Debris.Surface(run.Lead);
        saga.Step(sim, 0.1f);
        // After surfacing and one saga step, the lead holds the key, and the debris field's
        // KeyTakenBy is back to 0.
        Assert.Equal((true, run.Lead.Id, 0), (saga.KeyFound, saga.KeyHolder, sim.Debris.KeyTakenBy));

        Assert.False(saga.TurnKey(sim, run.Lead, out note));
        Assert.Equal("the keyhole is still coming. wait for it at the edge", note);
        // Before this step, turning fails. One step of 1/KeyholeComes brings the keyhole, and then
        // the lead is moved onto its point.
        saga.Step(sim, 1f / Saga.KeyholeComes);
        saga.KeyholePoint(sim, out var kx, out _, out var kz);
        sim.Place(run.Lead, kx, kz);
        Assert.True(saga.TurnKey(sim, run.Lead, out note));
        Assert.Equal((true, BossKind.Keyhole), (saga.Unlocked, saga.Boss.Kind));
    }

    [Fact]
    public void Parting_IsEndedOnlyByAReunion()
    {
        var saga = new Saga();
        // Reuniting with no parting does nothing, so Reunions stays 0.
        saga.Reunite();
        Assert.Equal(0, saga.Reunions);
        saga.Part(7, 3f, -2f);
        Assert.Equal((true, 7, 3f), (saga.Parted, saga.PartedIsle, saga.PartedDx));
        saga.Reunite();
        Assert.Equal((false, 1), (saga.Parted, saga.Reunions));
        // Parting queues the tearing event, which is still waiting after the reunion.
        Assert.True(saga.TryEvent(out var torn));
        Assert.StartsWith("the void tears them apart", torn);
    }

    [Fact]
    public void RelicsAndWishes_AreGivenOnce()
    {
        var run = new Run();
        var (sim, saga) = (run.Sim, run.Saga);
        // Island 42's relic gives 4 glass, 1 echo and 10 loosh, and a second take fails.
        Assert.True(saga.TakeRelic(sim, 42, out var note));
        Assert.Equal("a relic of the island: 4 glass, 1 echo, 10 loosh. and a letter, in ness's hand (B to read it)", note);
        Assert.False(saga.TakeRelic(sim, 42, out note));
        Assert.Equal((1, 4, 10), (saga.Relics, sim.Glass, sim.Loosh));

        run.Build(Station.Hearth);
        saga.Step(sim, 0.1f);
        saga.Step(sim, 0.1f);
        Assert.True(saga.Granted(0));
        // The echoes and glass are the relic's amounts plus wish 0's grant of 1 echo and 2 glass,
        // which follows building the hearth.
        Assert.Equal((1 + 1, 4 + 2), (sim.Echoes, sim.Glass));
        Assert.True(saga.TryEvent(out var wish));
        Assert.Equal("ness's wish came true: a hearth, so we can rest by a fire (1 echoes, 2 glass)", wish);
    }

    [Fact]
    public void Storm_SendsShadesAndDebrisThenPasses()
    {
        var run = new Run();
        var (sim, saga) = (run.Sim, run.Saga);
        // 360 seconds of stepping starts the first storm, which brings two shades and flags the
        // debris field's storm.
        saga.Step(sim, 360f);
        Assert.Equal((true, 1, true), (saga.Storming, saga.Storms, sim.Debris.Storm));
        Assert.Equal(2, sim.Shades.All.Count);
        // Stepping a full StormLength ends the storm and clears the debris flag.
        saga.Step(sim, Saga.StormLength);
        Assert.False(saga.Storming);
        Assert.False(sim.Debris.Storm);
        var lines = new System.Collections.Generic.List<string>();
        while (saga.TryEvent(out var line)) lines.Add(line);
        Assert.Equal("the storm passes. the void is still again", lines[^1]);
    }

    [Fact]
    public void OlderSave_StopsShortAndKeepsWhatIsInMemory()
    {
        var run = new Run();
        run.Sim.Grant(Supply.Silk, 3);
        var ms = new MemoryStream();
        long cut;
        using (var w = new BinaryWriter(ms))
        {
            run.Sim.Write(w); run.Sea.Write(w); run.Loosh.Write(w); run.Passage.Write(w);
            run.Saga.Write(w, run.Sim); run.Current.Write(w);
            // The older save ends after the eclipse and moth counts, before the silk.
            cut = ms.Position + 8;
            run.Saga.WriteLater(w, run.Sim);
        }
        var back = new Run();
        back.Sim.Grant(Supply.Silk, 1);
        // Cut short, the stream ends before the saved silk, so the Silk of 1 granted before Load
        // is kept instead of taking the saved 3.
        back.Load(ms.ToArray()[..(int)cut]);
        Assert.Equal(1, back.Sim.Silk);
    }

    [Fact]
    public void Keyhole_EyeIsSavedWithTheRun()
    {
        var run = new Run();
        run.Saga.OpenKeyhole(run.Sim);
        var eye = run.Saga.Boss;
        while (eye.Eye != EyeState.Shine) eye.Step(run.Sim, 0.1f);
        var back = new Run();
        // The fresh run must get back the eye's state, time left and beam x, and Shining follows
        // from the loaded state.
        back.Load(run.Save());
        Assert.Equal((EyeState.Shine, eye.EyeLeft, eye.BeamX), (back.Saga.Boss.Eye, back.Saga.Boss.EyeLeft, back.Saga.Boss.BeamX));
        Assert.True(back.Saga.Boss.Shining);
    }
}
