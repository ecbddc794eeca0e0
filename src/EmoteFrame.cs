/*
 * Holds one frame's limb points, body offsets, face and effect flags, and Reset returns them all
 * to a resting pose so the same object can be reused.
 */
namespace Scoreboard;

using UnityEngine;

// what to draw this frame.
internal sealed class EmoteFrame {
    /// <summary>
    /// The arrays are readonly with three points per limb, so Reset fills them in place through
    /// Emotes.Arm and Emotes.Leg instead of replacing them.
    /// </summary>
    public readonly Vector2[] ArmL = new Vector2[3], ArmR = new Vector2[3], LegL = new Vector2[3], LegR = new Vector2[3];
    public Eyes Eyes; public Mouth Mouth;
    public float Lift, Tilt, Dx;            // body offset
    public float ScaleX, ScaleY;            // how the body is squashed this frame
    public bool ArmsFront;                  // arms drawn after the body
    public bool Gun;
    public float GunAngle, CrownDy, CrownRot;
    public bool CrownOnBody, Flash, Clap, Tears, Stars, Breath, Flag, Steam;
    public float Ghost, Dust; public int DustSide;

    public void Reset() {
        Emotes.Arm(ArmL, -1, 15f, 10f); Emotes.Arm(ArmR, 1, 15f, 10f);
        Emotes.Leg(LegL, -1, 10f, 5f); Emotes.Leg(LegR, 1, 10f, 5f);
        // Scale resets to 1, not 0, so the body is not squashed.
        Eyes = Eyes.Normal; Mouth = Mouth.Flat; Lift = Tilt = Dx = 0; ScaleX = ScaleY = 1f;
        ArmsFront = Gun = CrownOnBody = Flash = Clap = Tears = Stars = Breath = Flag = Steam = false;
        GunAngle = 0f; CrownDy = CrownRot = 0;
        // Ghost and Dust reset to -1, unlike the other floats, which reset to 0.
        Ghost = -1f; Dust = -1f; DustSide = 0;
    }
}
