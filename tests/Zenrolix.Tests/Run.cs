using System.IO;
using System.Linq;
using Zenrolix.Rules;

namespace Zenrolix.Tests;

/// <summary>The rules a survival scene holds, kept and saved in the scene's own order.</summary>
public sealed class Run
{
    public VoidSurvival Sim = new();
    public EtherSea Sea = new();
    public LooshField Loosh = new();
    public Passage Passage = new();
    public Saga Saga = new();
    public EtherCurrent Current = new();

    public VoidSurvival.Body Lead => Sim.Lead;

    public byte[] Save()
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            Sim.Write(w); Sea.Write(w); Loosh.Write(w); Passage.Write(w);
            Saga.Write(w, Sim); Current.Write(w); Saga.WriteLater(w, Sim);
        }
        return ms.ToArray();
    }

    public void Load(byte[] data)
    {
        using var r = new BinaryReader(new MemoryStream(data));
        Sim.Read(r); Sea.Read(r); Loosh.Read(r); Passage.Read(r);
        if (r.BaseStream.Position >= r.BaseStream.Length) return;
        Saga.Read(r, Sim);
        if (r.BaseStream.Position < r.BaseStream.Length) Current.Read(r);
        if (r.BaseStream.Position < r.BaseStream.Length) Saga.ReadLater(r, Sim);
    }

    /// <summary>Grow the deck by as many sections as fit near the lead.</summary>
    public int Grow(int sections)
    {
        Sim.Grant(Supply.Filament, sections);
        var grown = 0;
        while (grown < sections && Sim.TryCraft()) grown++;
        return grown;
    }

    public static void Centre(VoidSurvival.TileShape t, out float x, out float z)
    {
        x = t.Square ? (t.Ax + t.Bx + t.Cx + t.Dx) / 4 : (t.Ax + t.Bx + t.Cx) / 3;
        z = t.Square ? (t.Az + t.Bz + t.Cz + t.Dz) / 4 : (t.Az + t.Bz + t.Cz) / 3;
    }

    /// <summary>The centre of the first grown section that holds no station.</summary>
    public (float X, float Z) FreeSection()
    {
        var held = Sim.Stations().Select(v => v.Tile).ToHashSet();
        var tiles = Sim.Tiles();
        for (var i = 6; i < tiles.Count; i++)
        {
            if (held.Contains(i)) continue;
            Centre(tiles[i], out var x, out var z);
            return (x, z);
        }
        Grow(1);
        Centre(Sim.Tiles()[^1], out var gx, out var gz);
        return (gx, gz);
    }

    public void Pay(Recipe recipe)
    {
        foreach (var (kind, count) in recipe.Cost) Sim.Grant(kind, count);
    }

    /// <summary>Pay for a station and put it up on a free section, as the Station verb does.</summary>
    public (float X, float Z) Build(Station kind)
    {
        Pay(Crafting.Stations[kind]);
        var at = FreeSection();
        Assert.True(Sim.TryBuildStation(Lead, kind, at.X, at.Z, out var why), why);
        return at;
    }

    /// <summary>Pay for a tool and make it standing at its station, as the Learn verb does.</summary>
    public void Learn(Tool tool)
    {
        var recipe = Crafting.Tools[tool];
        if (recipe.Needs != Station.None && !Sim.HasStation(recipe.Needs)) Build(recipe.Needs);
        var post = Sim.Stations().FirstOrDefault(v => v.Kind == recipe.Needs);
        if (recipe.Needs != Station.None) Sim.Place(Lead, post.X * 0.85f, post.Z * 0.85f);
        Pay(recipe);
        Assert.True(Sim.TryLearn(tool, out var why, Lead), why);
    }
}
