/*
 * Tests the game code that runs without a scene: PlayerMotor stepped at fixed time steps,
 * MeshForge's box geometry, and join addresses read by NetSession.TryParse. Each motor step is fed
 * a direction, sprint and jump flags and a delta, and the test then reads Speed, Velocity and the
 * state flags.
 */
using Godot;
using Xunit;
using Zenrolix;

namespace Zenrolix.Tests;

/// <summary>The game's pure parts: movement, the addresses players see and type, and the meshes it builds.</summary>
public class GameTests
{
    /// <summary>
    /// Ahead is -Z, so walking ahead gives a negative Z velocity.
    /// </summary>
    static readonly Vector3 Ahead = new(0f, 0f, -1f);

    [Fact]
    public void WalkingReachesWalkSpeedAndSprintGoesFaster()
    {
        var walk = new PlayerMotor();
        var sprint = new PlayerMotor();
        // Sixty steps of 1/60 s add up to one second, which is enough for both motors to reach
        // their speed caps.
        for (int i = 0; i < 60; i++)
        {
            walk.Step(Ahead, false, false, 1f / 60f);
            sprint.Step(Ahead, true, false, 1f / 60f);
        }
        Assert.Equal(PlayerMotor.WalkSpeed, walk.Speed, 3);
        Assert.Equal(PlayerMotor.SprintSpeed, sprint.Speed, 3);
        Assert.True(walk.Velocity.Z < 0f);
    }

    [Fact]
    public void FrictionStopsAPlayerWithNoKeysHeld()
    {
        var motor = new PlayerMotor();
        for (int i = 0; i < 30; i++) motor.Step(Ahead, false, false, 1f / 60f);
        for (int i = 0; i < 30; i++) motor.Step(Vector3.Zero, false, false, 1f / 60f);
        Assert.Equal(0f, motor.Speed, 4);
    }

    [Fact]
    public void JumpLeavesTheGroundFallsAndLandingRearmsTheAirJump()
    {
        var motor = new PlayerMotor();
        // A jump from the ground lifts off at JumpSpeed. The air jump, once used, stays spent
        // until Land rearms it.
        motor.Step(Vector3.Zero, false, true, 0.01f);
        Assert.False(motor.Grounded);
        Assert.Equal(PlayerMotor.JumpSpeed, motor.Velocity.Y, 3);
        motor.AirJump();
        Assert.False(motor.AirJumpReady);
        for (int i = 0; i < 60; i++) motor.Step(Vector3.Zero, false, false, 1f / 60f);
        Assert.True(motor.Velocity.Y < 0f);
        // Gliding sets the fall to exactly GlideFall, whatever the speed of the fall before it.
        motor.Glide();
        Assert.Equal(-PlayerMotor.GlideFall, motor.Velocity.Y, 3);
        motor.Land();
        Assert.True(motor.Grounded && motor.AirJumpReady);
        Assert.Equal(0f, motor.Velocity.Y);
    }

    [Fact]
    public void CrouchSlowsAndSprintNeedsMovement()
    {
        var motor = new PlayerMotor();
        // With crouch and sprint held together, the crouch wins: speed settles at CrouchSpeed and
        // Sprinting stays false.
        for (int i = 0; i < 60; i++) motor.Step(Ahead, true, false, 1f / 60f, crouch: true);
        Assert.True(motor.Crouching);
        Assert.False(motor.Sprinting);
        Assert.Equal(PlayerMotor.CrouchSpeed, motor.Speed, 3);
        // Holding sprint with no direction does not count as sprinting.
        motor.Step(Vector3.Zero, true, false, 1f / 60f);
        Assert.False(motor.Sprinting);
    }

    [Fact]
    public void DashOverridesTheCapThenWaitsForItsCooldown()
    {
        var motor = new PlayerMotor();
        // A dash from a standstill succeeds and drives speed to DashSpeed, past the usual cap.
        // Another dash is refused straight after, and allowed again after 30 more 0.05 s steps
        // (1.5 s).
        Assert.True(motor.TryDash(Vector3.Zero, Ahead));
        motor.Step(Vector3.Zero, false, false, 0.05f);
        Assert.Equal(PlayerMotor.DashSpeed, motor.Speed, 3);
        Assert.False(motor.TryDash(Ahead, Ahead));
        for (int i = 0; i < 30; i++) motor.Step(Vector3.Zero, false, false, 0.05f);
        Assert.True(motor.TryDash(Ahead, Ahead));
    }

    [Fact]
    public void BuiltShapesShowTheirFrontOutside()
    {
        var verts = new System.Collections.Generic.List<Vector3>();
        var normals = new System.Collections.Generic.List<Vector3>();
        MeshForge.AddBox(verts, normals, Vector3.Zero, new Vector3(2f, 4f, 6f), 0.3f);
        // A box is six faces of two triangles each, which makes 36 corners.
        Assert.Equal(36, verts.Count);
        for (int i = 0; i < verts.Count; i += 3)
        {
            Vector3 a = verts[i], b = verts[i + 1], c = verts[i + 2];
            // The box is centred at the origin, so a positive dot between the normal and the sum
            // of a triangle's corners means the normal points outward.
            Assert.True(normals[i].Dot(a + b + c) > 0f);
            // The engine draws a triangle's front where its corners run clockwise.
            Assert.True((b - a).Cross(c - a).Dot(normals[i]) < 0f);
        }
    }

    /// <summary>
    /// A bare host gets SessionEndpoint.Port, and surrounding spaces are trimmed. A port above the
    /// 16-bit range, a port that is not a number, and a blank entry all fail. The expected ip and
    /// port are checked only when parsing succeeds.
    /// </summary>
    [Theory]
    [InlineData("192.168.1.20:27800", true, "192.168.1.20", 27800)]
    [InlineData("  host.example  ", true, "host.example", SessionEndpoint.Port)]
    [InlineData("10.0.0.1:70000", false, "", 70000)]
    [InlineData("10.0.0.1:abc", false, "", 0)]
    [InlineData("   ", false, "", SessionEndpoint.Port)]
    public void JoinAddressesParseWithTheDefaultPort(string typed, bool ok, string ip, int port)
    {
        Assert.Equal(ok, NetSession.TryParse(typed, out var gotIp, out var gotPort));
        if (!ok) return;
        Assert.Equal(ip, gotIp);
        Assert.Equal(port, gotPort);
    }

    [Fact]
    public void TheAddressTheHostShowsIsOneAJoinerCanType()
    {
        // The address the host shows must parse back to a real IP address and the default port.
        Assert.True(NetSession.TryParse(SessionEndpoint.Address(), out var ip, out var port));
        Assert.Equal(SessionEndpoint.Port, port);
        Assert.True(System.Net.IPAddress.TryParse(ip, out _));
    }
}
