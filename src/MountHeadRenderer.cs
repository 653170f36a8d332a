/*
 * Draws a mount's head as its own mesh every frame, turned by a smoothed yaw and pitch towards the
 * local player's eyes. OnRenderFrame finds a target angle from the player's offset to the head
 * pivot, clamps it, eases the stored angles towards it and then calls Draw, which spins the head
 * about its pivot. Three sign constants, probed once from the engine's matrix routines, keep the
 * angle conventions matched to how those routines rotate. The renderer owns its uploaded mesh
 * until Dispose.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Taxidermy;

/// <summary>
/// Draws a mount's head separately and turns it towards the player while they are close,
/// as a seasonal holiday effect. The torso stays in the chunk mesh.
/// </summary>
internal sealed class MountHeadRenderer : IRenderer
{
    private const float Range = 8f;            // blocks
    private const float MaxYawDeg = 25f;
    private const float MaxPitchDeg = 12f;
    private const float BehindDeg = 110f;      // past this the player is behind us; relax
    private const float Follow = 2f;           // 1/s; how quickly it catches up

    private readonly ICoreClientAPI capi;
    private readonly BEMount be;
    private MultiTextureMeshRef meshRef;

    /// <summary>
    /// Current smoothed offsets from the rest pose, in radians; they keep their values while the
    /// frame returns early.
    /// </summary>
    private float yaw;
    private float pitch;

    // Settled at startup by turning a probe vector with the engine's own matrix routines
    // and checking where the model's nose ends up.
    private static readonly float FaceSign = Probe(
        m => Mat4f.RotateXYZ(m, 0f, 0.3f, 0f), 2) * Probe(m => Mat4f.RotateY(m, m, 0.3f), 2);
    private static readonly float YawSign = Probe(m => Mat4f.RotateY(m, m, 0.3f), 2);
    private static readonly float PitchSign = Probe(m => Mat4f.RotateZ(m, m, 0.3f), 1);

    /// <summary>
    /// Applies a small turn to an identity matrix, sends the nose vector (-1,0,0) through it and
    /// reports only the sign of the chosen axis, so a turn that swings the nose towards positive z
    /// gives 1.
    /// </summary>
    private static float Probe(Action<float[]> turn, int component)
    {
        float[] m = Mat4f.Create();
        turn(m);
        float[] tip = new float[3];
        Mat4f.MulWithVec3(m, new[] { -1f, 0f, 0f }, tip);   // where the nose ends up
        return tip[component] >= 0f ? 1f : -1f;
    }

    public double RenderOrder => 0.5;

    public int RenderRange => 64;

    public MountHeadRenderer(ICoreClientAPI capi, BEMount be, MultiTextureMeshRef meshRef)
    {
        this.capi = capi;
        this.be = be;
        this.meshRef = meshRef;
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        Vec3f pivot = be.HeadPivot;
        var player = capi.World.Player?.Entity;
        // Nothing is drawn and the angles stay frozen until all four are available again.
        if (be.IsGone || pivot == null || meshRef == null || player == null) return;

        var pos = be.Pos;
        double hx = pos.X + pivot.X, hy = pos.Y + pivot.Y, hz = pos.Z + pivot.Z;
        double dx = player.Pos.X + player.LocalEyePos.X - hx;
        double dy = player.Pos.Y + player.LocalEyePos.Y - hy;
        double dz = player.Pos.Z + player.LocalEyePos.Z - hz;
        // Horizontal distance; it is kept separately because both the yaw guard and the pitch
        // angle use it.
        double horiz = Math.Sqrt(dx * dx + dz * dz);

        float facing = FaceSign * be.Rotation;

        float wantYaw = 0f, wantPitch = 0f;
        // Squared distances avoid a square root, so the limit is 64; a player almost straight
        // above or below (horizontal under 0.05) gives no usable heading and leaves the head at
        // rest.
        if (dx * dx + dy * dy + dz * dz <= Range * Range && horiz > 0.05)
        {
            // Where the player is, in the model's own horizontal frame. YawSign settles which
            // way a positive angle about Y swings the nose.
            float angle = (float)Math.Atan2(YawSign * dz, -dx);
            float delta = GameMath.AngleRadDistance(facing, angle);
            // Beyond 110 degrees either way the targets stay zero, so the head eases back to rest
            // instead of twisting round.
            if (Math.Abs(delta) < BehindDeg * GameMath.DEG2RAD)
            {
                float maxYaw = MaxYawDeg * GameMath.DEG2RAD;
                float maxPitch = MaxPitchDeg * GameMath.DEG2RAD;
                wantYaw = GameMath.Clamp(delta, -maxYaw, maxYaw);
                wantPitch = GameMath.Clamp((float)Math.Atan2(dy, horiz), -maxPitch, maxPitch);
            }
        }

        // Each frame closes a fraction dt·2 of the gap: at dt 0.016 that is about 3%; from dt 0.5
        // upwards k is capped at 1, so a long frame snaps to the target without overshooting.
        float k = Math.Min(1f, dt * Follow);
        yaw += (wantYaw - yaw) * k;
        pitch += (wantPitch - pitch) * k;

        Draw(pos, pivot, facing);
    }

    /// <summary>Draws the head where it would be if it were geometry in the chunk mesh.</summary>
    private void Draw(BlockPos pos, Vec3f pivot, float facing)
    {
        var render = capi.Render;
        var cam = capi.World.Player.Entity.CameraPos;

        // The shader is prepared for the block position so the head is lit like its surroundings.
        IStandardShaderProgram prog = null;
        try
        {
            prog = render.PreparedStandardShader(pos.X, pos.Y, pos.Z);

            // With yaw and pitch at zero the two facing turns cancel and only translations remain,
            // so the head sits exactly where the mesh puts it; otherwise the facing is undone,
            // pitch about Z tilts the nose and the facing plus yaw is put back, all about the
            // pivot.
            prog.ModelMatrix = new Matrixf()
                .Translate((float)(pos.X - cam.X), (float)(pos.Y - cam.Y), (float)(pos.Z - cam.Z))
                .Translate(pivot.X, pivot.Y, pivot.Z)
                .RotateY(facing + yaw)
                .RotateZ(PitchSign * pitch)
                .RotateY(-facing)
                .Translate(-pivot.X, -pivot.Y, -pivot.Z)
                .Values;
            // The view matrix is origin-based, which is why the model matrix carries the block's
            // offset from the camera.
            prog.ViewMatrix = render.CameraMatrixOriginf;
            prog.ProjectionMatrix = render.CurrentProjectionMatrix;

            render.RenderMultiTextureMesh(meshRef, "tex");
        }
        finally
        {
            // The shader is stopped even if rendering throws; prog is still null if preparing it
            // failed.
            prog?.Stop();
        }
    }

    public void Dispose()
    {
        // Clearing the field makes a second Dispose harmless and makes OnRenderFrame skip drawing
        // afterwards.
        meshRef?.Dispose();
        meshRef = null;
    }
}
