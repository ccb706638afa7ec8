using Godot;
using Zenrolix.Rules;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
	private enum Verb { Gather, Tether, Repair, Condense, Chart, Leave, Place, Remove, Station, Learn, Lance, Mend, Seal, Dive, Take, Surface, Release, Sweep, Bow, Dismantle, Rig, Vow, Drink, Cage, Paddle }
	/// What the hand is doing with the hook: idle, going out, or hauling home.
	private enum HookFlight { None, Out, Back }
	/// What the hand holds: nothing, or the cast hook.
	private enum Held { Empty, Hook }

	/// Everything a room is made of.
	private struct RoomLayout
	{
		/// <summary>
		/// Floor-plan corners on the horizontal plane; the room spans Min to Max.
		/// </summary>
		public Vector2 Min, Max;
		public Vector3[] Loot;
		public Vector3 Exit;
		/// <summary>
		/// A raised ledge occupies LedgeMin to LedgeMax at LedgeHeight, with its own loot spot.
		/// </summary>
		public Vector2 LedgeMin, LedgeMax;
		public float LedgeHeight;
		public Vector3 LedgeLoot;
		public (Vector3 point, Vector3 outward, int level)[] Panels;
	}
}
