using Godot;

namespace Zenrolix;

/// <summary>
/// Quake/Source style movement as pure math: no nodes, no input reads, no side effects.
///
/// Conventions (Godot 4): forward is -Z, up is +Y. `wish` is the desired horizontal
/// direction, already rotated into world space by the caller.
/// </summary>
public sealed class PlayerMotor
{
    public const float WalkSpeed = 4.6f;
    public const float SprintSpeed = 7.6f;
    public const float CrouchSpeed = 2.4f;
    public const float CrouchDrop = 0.62f;       // eye descent, metres
    public const float GroundAccel = 46f;
    public const float GroundFriction = 12f;
    public const float AirAccel = 9f;
    public const float Gravity = 18f;
    public const float JumpSpeed = 5.8f;
    public const float EyeHeight = 1.58f;
    public const float DashSpeed = 15f;
    public const float DashTime = 0.16f;
    public const float DashCooldown = 1.1f;
    float _dashLeft;
    Vector2 _dashDir;
    public float DashReady { get; private set; }
    public bool Dashing => _dashLeft > 0f;

    public bool TryDash(Vector3 wish, Vector3 facing)
    {
        if (DashReady > 0f) return false;
        var dir = new Vector2(wish.X, wish.Z);
        if (dir.LengthSquared() < 0.01f) dir = new Vector2(facing.X, facing.Z);   // no keys: dash ahead
        if (dir.LengthSquared() < 1e-4f) return false;
        _dashDir = dir.Normalized();
        _dashLeft = DashTime;
        DashReady = DashCooldown;
        return true;
    }

    public Vector3 Velocity;
    public bool Grounded = true;
    public bool AirJumpReady = true;       // spent once per fall off a ledge
    public const float GlideFall = 1.8f;   // terminal fall speed while gliding
    public bool Sprinting { get; private set; }
    public bool Crouching { get; private set; }

    float _bobPhase;
    float _bob;              // signed vertical head offset from walking
    float _dip;              // decaying landing dip
    float _duck;             // decaying crouch descent

    public float EyeOffset => _bob - _dip - _duck;
    public float Speed => new Vector2(Velocity.X, Velocity.Z).Length();

    /// <summary>
    /// One tick. Returns this frame's displacement.
    /// </summary>
    public Vector3 Step(Vector3 wish, bool sprint, bool jump, float dt, bool crouch = false)
    {
        // Crouch only holds on the ground; leaving the ground ends it.
        Crouching = crouch && Grounded;
        // Sprint needs movement input, so holding sprint while standing still uses walk speed.
        Sprinting = sprint && !Crouching && Grounded && wish.LengthSquared() > 0.01f;
        float maxSpeed = Crouching ? CrouchSpeed : Sprinting ? SprintSpeed : WalkSpeed;
        // The eye drops at 4.5 m/s, so the full 0.62 m crouch takes about 0.14 s.
        _duck = Mathf.MoveToward(_duck, Crouching ? CrouchDrop : 0f, dt * 4.5f);

        var horizontal = new Vector2(Velocity.X, Velocity.Z);
        var target = new Vector2(wish.X, wish.Z) * maxSpeed;

        if (Grounded)
        {
            if (target.LengthSquared() < 1e-4f)
                horizontal = horizontal.MoveToward(Vector2.Zero, GroundFriction * maxSpeed * dt);
            else
                horizontal = horizontal.MoveToward(target, GroundAccel * dt);
            // Jumping only works while grounded. Grounded comes back only through Land or Stop.
            if (jump)
            {
                Velocity.Y = JumpSpeed;
                Grounded = false;
            }
        }
        else
        {
            // Capped air strafe: no speed gain beyond walk speed.
            if (target.LengthSquared() > 1e-4f)
                horizontal = horizontal.MoveToward(target, AirAccel * dt);
            // Gravity applies only in the air; a grounded tick leaves Velocity.Y untouched.
            Velocity.Y -= Gravity * dt;
        }

        // The dash overrides the speed caps outright.
        DashReady = Mathf.Max(0f, DashReady - dt);
        // For DashTime the horizontal velocity is set to 15 m/s every tick. Afterwards the normal
        // accel or friction rules bring it back down.
        if (_dashLeft > 0f)
        {
            _dashLeft -= dt;
            horizontal = _dashDir * DashSpeed;
        }

        Velocity.X = horizontal.X;
        Velocity.Z = horizontal.Y;

        // Pace is 0 when airborne or still, which freezes the bob phase.
        float pace = Grounded ? Speed / WalkSpeed : 0f;
        _bobPhase += dt * (5.2f + 3.0f * pace) * Mathf.Min(1f, pace);
        // Exponential smoothing, so the result does not depend on frame rate.
        _bob = Mathf.Lerp(_bob, Mathf.Sin(_bobPhase * 2f) * 0.045f * Mathf.Min(1.4f, pace),
            1f - Mathf.Exp(-14f * dt));
        _dip = Mathf.MoveToward(_dip, 0f, dt * 0.9f);

        return Velocity * dt;
    }

    /// <summary>The spare jump. Arms once per fall off the ground, resets on landing.</summary>
    public void AirJump()
    {
        // The spare jump is slightly weaker: 5.8 × 0.95 = 5.51 m/s.
        Velocity.Y = JumpSpeed * 0.95f;
        AirJumpReady = false;
    }

    /// <summary>Gliding caps the fall speed; sideways momentum is untouched, so it still steers.</summary>
    public void Glide()
    {
        if (!Grounded && Velocity.Y < -GlideFall) Velocity.Y = -GlideFall;
    }

    public void Land()
    {
        AirJumpReady = true;
        // The dip scales with impact speed: landing at 5.8 m/s gives about 0.128 m, and 10 m/s or
        // faster hits the 0.22 m cap.
        if (!Grounded) _dip = Mathf.Clamp(-Velocity.Y * 0.022f, 0f, 0.22f);
        Velocity.Y = 0f;
        Grounded = true;
    }

    public void Leave()
    {
        Grounded = false;
    }

    public void Stop()
    {
        Velocity = Vector3.Zero;
        Grounded = true;
        _dip = 0f;
    }
}
