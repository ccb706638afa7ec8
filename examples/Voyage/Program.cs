// A short run of the rules, called the way the survival scene calls them.
using System;
using System.IO;
using System.Linq;
using Zenrolix.Rules;

var sim = new VoidSurvival();
var sea = new EtherSea();
var field = new LooshField();
var passage = new Passage();
var saga = new Saga();
var current = new EtherCurrent();

var loch = sim.Lead;
var ness = sim.Join(2);
Console.WriteLine($"two bodies aboard: {loch.Id} at ({loch.X:0.0}, {loch.Z:0.0}), {ness.Id} at ({ness.X:0.0}, {ness.Z:0.0})");

// gather: the filament on the deck, and what the tether pulls out of the air
Console.WriteLine(sim.TryGather(loch) ? $"loch picks up the filament: {sim.FilamentHeld} held" : "no filament");
var haul = Tether.Pull(sim, sea, field, ness.X, 1.35f, ness.Z, 0f, -0.3f, -1f, 0f, ness);
Console.WriteLine($"ness's tether brings in {haul.Loosh} loosh, {haul.Ether} ether, {haul.Ash} ash");
sim.CatchEther(6);
sim.CatchAsh(2);

// build: a triangle and a square, then a workbench on the new triangle
Console.WriteLine(sim.TryPlaceAt(loch, false, 2f, 1f) ? "a triangle is set" : "nothing to build");
Console.WriteLine(sim.TryPlaceAt(loch, true, 2f, -1f) ? "a square is set" : "nothing to build");
Console.WriteLine($"the deck: {sim.TriangleCount} triangles, {sim.SquareCount} square");
Console.WriteLine(sim.TryBuildStation(loch, Station.Bench, 2f, 1.15f, out var why)
    ? $"the {Crafting.Stations[Station.Bench].Name} takes shape" : why);

// a relic pays for the ward blade, made standing at the bench
Console.WriteLine(saga.TakeRelic(sim, 1, out var relic) ? relic : "no relic");
Console.WriteLine(sim.TryLearn(Tool.Blade, out why, loch) ? $"the {Crafting.Tools[Tool.Blade].Name} is made" : why);

// shades ride in and bite; the blade answers
sim.Shades.Summon(sim, 3, ShadeKind.Wraith);
for (var i = 0; i < 60 && loch.Health == 100; i++) sim.Advance(0.25f);
Console.WriteLine($"the wraiths reach them: loch {loch.Health}, ness {ness.Health}");
for (var i = 0; i < 80 && sim.Shades.All.Count > 0; i++)
{
    // whoever stands nearest a shade turns to it and sweeps, once it is within the blade's reach
    var shade = sim.Shades.All[0];
    var body = sim.Bodies.Where(b => !b.Gone).OrderBy(b => (shade.X - b.X) * (shade.X - b.X) + (shade.Z - b.Z) * (shade.Z - b.Z)).First();
    if ((shade.X - body.X) * (shade.X - body.X) + (shade.Z - body.Z) * (shade.Z - body.Z) < 4f)
    {
        sim.Sweep(body, shade.X - body.X, shade.Z - body.Z, out var cut);
        Console.WriteLine($"{(body == loch ? "loch" : "ness")}: {cut}");
    }
    sim.Advance(0.25f);
}
Console.WriteLine($"{sim.Shades.Killed} put out; glass {sim.Glass}");

// the saga: grow the deck, make a paddle, draw in three pieces, and the first chapter closes
sim.Grant(Supply.Filament, 3);
while (sim.TriangleCount + sim.SquareCount < 8 && sim.TryCraft()) { }
Console.WriteLine(sim.TryLearn(Tool.Paddle, out why, loch) ? "a paddle is made" : why);
saga.DebrisDrawn = 3;
saga.Step(sim, 0.1f);
while (saga.TryEvent(out var line)) Console.WriteLine("saga: " + line);
Console.WriteLine($"chapter {saga.Index + 1}: next, {saga.NextStep(sim).Text}");

// save the run in the scene's order, and load it back into a fresh one
var file = new MemoryStream();
using (var w = new BinaryWriter(file, System.Text.Encoding.UTF8, true))
{
    sim.Write(w); sea.Write(w); field.Write(w); passage.Write(w);
    saga.Write(w, sim); current.Write(w); saga.WriteLater(w, sim);
}
var (sim2, sea2, field2, passage2, saga2, current2) = (new VoidSurvival(), new EtherSea(), new LooshField(), new Passage(), new Saga(), new EtherCurrent());
file.Position = 0;
using (var r = new BinaryReader(file, System.Text.Encoding.UTF8, true))
{
    sim2.Read(r); sea2.Read(r); field2.Read(r); passage2.Read(r);
    saga2.Read(r, sim2); current2.Read(r); saga2.ReadLater(r, sim2);
}
Console.WriteLine($"saved {file.Length} bytes; loaded: {sim2.Bodies.Count} bodies, {sim2.TileCount} sections, "
    + $"bench {sim2.HasStation(Station.Bench)}, blade {sim2.HasTool(Tool.Blade)}, chapter {saga2.Index + 1}, glass {sim2.Glass}");
