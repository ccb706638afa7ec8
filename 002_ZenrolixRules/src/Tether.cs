namespace Zenrolix.Rules;

// one cast of the grapple: find what it took hold of, pull it to hand,
// and grant it unless the caller grants on its own
public static class Tether
{

    public readonly struct Haul
    {
        public Haul(int loosh, int ether, int ash, float x, float y, float z, float along)
        {
            Loosh = loosh;
            Ether = ether;
            Ash = ash;
            X = x;
            Y = y;
            Z = z;
            Along = along;
        }

        public int Loosh { get; }
        public int Ether { get; }
        public int Ash { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float Along { get; }
        public bool Any => Loosh > 0 || Ether > 0 || Ash > 0;
    }

    // what the beam over the ray took; the nearest catch marks where it
    // landed, and loosh in the field wins a tie
    public static Haul Pull(VoidSurvival sim, EtherSea sea, LooshField field,
        float ox, float oy, float oz, float dx, float dy, float dz, float time,
        VoidSurvival.Body? catcher = null, bool grant = true)
    {
        // With no catcher given, loosh goes to the lead body.
        catcher ??= sim.Lead;
        var loosh = 0; var ether = 0; var ash = 0;
        var lx = ox; var ly = oy; var lz = oz; var along = float.MaxValue;
        var any = false;
        // a caller that grants on its own passes grant as false
        if (field.TryCatch(ox, oy, oz, dx, dy, dz, out var reaped, out var fieldX,
                out var fieldY, out var fieldZ, out var fieldAlong))
        {
            loosh = reaped;
            if (grant) sim.TakeLoosh(reaped, catcher);
            lx = fieldX; ly = fieldY; lz = fieldZ; along = fieldAlong; any = true;
        }
        if (sea.TryCatch(ox, oy, oz, dx, dy, dz, time, EtherSea.MoteKind.Ether,
                out _, out var moteX, out var moteY, out var moteZ, out var moteAlong))
        {
            ether = 1;
            if (grant) sim.CatchEther(1);
            // A mote replaces the landing point only when it is strictly nearer along the ray.
            if (!any || moteAlong < along)
            {
                lx = moteX; ly = moteY; lz = moteZ; along = moteAlong; any = true;
            }
        }
        if (sea.TryCatch(ox, oy, oz, dx, dy, dz, time, EtherSea.MoteKind.Ash,
                out _, out var ashX, out var ashY, out var ashZ, out var ashAlong))
        {
            ash = 1;
            if (grant) sim.CatchAsh(1);
            if (!any || ashAlong < along)
            {
                lx = ashX; ly = ashY; lz = ashZ; along = ashAlong; any = true;
            }
        }
        // With nothing caught, Along stays at float.MaxValue and the landing point is the ray
        // origin.
        if (!any) along = float.MaxValue;
        return new Haul(loosh, ether, ash, lx, ly, lz, along);
    }

    // a decided haul is granted against its own body; kept separate so
    // pull and grant can be called at different times
    public static void Grant(VoidSurvival sim, Haul haul, VoidSurvival.Body catcher)
    {
        if (haul.Loosh > 0) sim.TakeLoosh(haul.Loosh, catcher);
        if (haul.Ether > 0) sim.CatchEther(haul.Ether);
        if (haul.Ash > 0) sim.CatchAsh(haul.Ash);
    }
}
