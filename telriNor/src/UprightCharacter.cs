/*
 * Rest-pose character whose rollover pose is a normalized quarter turn about X, with body
 * distortion 0.1.
 */
using System;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;

public sealed class UprightCharacter : RestPoseCharacter
{
    public UprightCharacter(Character3D character)
        : base(character)
    {
        RolloverPose = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathHelper.PiOver2);
        RolloverPose.Normalize();
        BodyDistortion = 0.1f;
    }
}
