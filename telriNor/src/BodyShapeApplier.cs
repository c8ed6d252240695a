/*
 * Reshapes a Character3D skeleton from an ActorAppearance. Bone local scales set proportions
 * relative to BodyProfile.Reference, and Morph and ExtraOffset values add size on top. The
 * constructor caches five extra bones once. ApplyAppearance then picks a female or male profile
 * and writes scale, morph and offset values onto the bones. Every value is assigned rather than
 * multiplied in, and offsets are rebuilt from each bone's DefaultOffset, so calling
 * ApplyAppearance again replaces the previous shape instead of compounding it.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;

internal sealed class BodyShapeApplier
{
    private telriNor.CharacterAnimation.Character3D character;
    private telriNor.CharacterAnimation.Bone3D bellyBone;
    private telriNor.CharacterAnimation.Bone3D bustBone1;
    private telriNor.CharacterAnimation.Bone3D bustBone2;
    private telriNor.CharacterAnimation.Bone3D extraBone1;
    private telriNor.CharacterAnimation.Bone3D extraBone2;
    /// <summary>
    /// Multiplier shared by LinearMorph and ExponentialMorph that turns appearance sliders into
    /// small morph amounts.
    /// </summary>
    private float morphScale = 0.02f;
    public BodyShapeApplier(telriNor.CharacterAnimation.Character3D a)
    {
        this.character = a;
        // Each bone is found by the string StringLookup returns for its id; these lookups run once
        // here and ApplyAppearance reuses the cached bones.
        this.bellyBone = a.FindBoneCaseInsensitive(StringLookup.LoadString(-1634253093));
        this.bustBone1 = a.FindBoneCaseInsensitive(StringLookup.LoadString(-1634254545));
        this.bustBone2 = a.FindBoneCaseInsensitive(StringLookup.LoadString(-1634254543));
        this.extraBone1 = a.FindBoneCaseInsensitive(StringLookup.LoadString(-1634254589));
        this.extraBone2 = a.FindBoneCaseInsensitive(StringLookup.LoadString(-1634254570));
    }
    public void ApplyAppearance(telriNor.CharacterAnimation.ActorAppearance a)
    {
        BodyProfile profile;
        if (a.Gender == telriNor.CharacterAnimation.Gender.Female)
        {
            profile = BodyProfile.Female;
        }
        else
        {
            profile = BodyProfile.Male;
        }
        // Clavicles widen only along X by the profile-to-reference shoulder ratio; for example a
        // width of 0.44 against a reference of 0.40 gives a scale of 1.1.
        float v = profile.ShoulderWidth / BodyProfile.Reference.ShoulderWidth;
        Vector3 d = new Vector3(v, 1f, 1f);
        this.character.LClavicle.LocalScale = d;
        this.character.RClavicle.LocalScale = d;
        // The width ratio goes on X and the depth ratio on Z while Y stays 1; the chest and both
        // spine bones share this one vector.
        Vector3 torsoScale = new Vector3(profile.ChestWidth / BodyProfile.Reference.ChestWidth, 1f, profile.ChestDepth / BodyProfile.Reference.ChestDepth);
        this.character.Chest.LocalScale = torsoScale;
        this.character.MiddleSpine.LocalScale = torsoScale;
        this.character.LowerSpine.LocalScale = torsoScale;
        Vector3 hipsScale = new Vector3(profile.HipsWidth / BodyProfile.Reference.HipsWidth, 1f, profile.HipsDepth / BodyProfile.Reference.HipsDepth);
        if (a.Gender == telriNor.CharacterAnimation.Gender.Female)
        {
            // Only female appearances with a positive HipsSize widen the hips further, by
            // exp(0.05·HipsSize); HipsSize 2 gives about 1.105.
            if (a.HipsSize > 0f)
            {
                hipsScale.X *= (float)System.Math.Exp((double)(a.HipsSize * 0.05f));
            }
        }
        this.character.Root.LocalScale = hipsScale;
        // Bust amount grows with BustSize and with how far BustFactor exceeds 1; a BustFactor of 1
        // or a BustSize of -1 yields 0. For BustSize 0 and BustFactor 1.5, f = 1·0.7·0.5 = 0.35.
        float f = (a.BustSize + 1f) * 0.7f * (profile.BustFactor - 1f);
        // The offset is a component-wise product with DefaultOffset, so X is zeroed, Y is scaled
        // by -1.5·f and Z by 2·f; with f = 0.35 the factors are (0, -0.525, 0.7).
        Vector3 bt = f * new Vector3(0f, -1.5f, 2f);
        this.bustBone1.ExtraOffset = this.bustBone1.DefaultOffset * bt;
        this.bustBone2.ExtraOffset = this.bustBone2.DefaultOffset * bt;
        Vector3 u = new Vector3(f * 0.5f);
        this.bustBone1.Morph = u;
        this.bustBone2.Morph = u;
        // BellySize 0 leaves the belly bone with no extra offset.
        this.bellyBone.ExtraOffset = this.bellyBone.DefaultOffset * a.BellySize * 0.7f;
        // The body-mass morph is zero when BodyMassIndex is -0.5; at 0 it is 0.9·(e^0.5 − 1)·0.02
        // ≈ 0.0117.
        float massMorph = 0.9f * this.ExponentialMorph(a.BodyMassIndex + 0.5f);
        float n = this.LinearMorph(a.ChestSize);
        // Waist input is five times as sensitive as chest: o = WaistSize·0.1 while n =
        // ChestSize·0.02.
        float o = this.LinearMorph(a.WaistSize * 5f);
        // p is zero when the profile's hip width equals the reference; otherwise it adds 0.04 per
        // unit of width ratio above 1 to the hip morph input.
        float p = this.LinearMorph(2f * (profile.HipsWidth / BodyProfile.Reference.HipsWidth - 1f));
        float j = this.ExponentialMorph((a.HipsSize + p) * 1f);
        this.character.LShoulder.Parent.Morph = new Vector3(massMorph + n);
        this.character.RShoulder.Parent.Morph = new Vector3(massMorph + n);
        // Upper arms get half the body-mass morph plus half the chest morph.
        float x = massMorph * 0.5f;
        float c = x + 0.5f * n;
        this.character.LShoulder.Morph = new Vector3(c);
        this.character.RShoulder.Morph = new Vector3(c);
        // Since c = x + 0.5n, forearms take x when ChestSize is zero or positive, and the smaller
        // c only when it is negative.
        float l = System.Math.Min(x, c);
        this.character.LForearm.Morph = new Vector3(l);
        this.character.RForearm.Morph = new Vector3(l);
        // Chest growth reaches depth (Z) at half strength, while the waist vector leaves Y
        // untouched and gives Z one fifth of X.
        Vector3 q = new Vector3(n, n, 0.5f * n);
        Vector3 y = new Vector3(o, 0f, 0.2f * o);
        this.character.Chest.Morph = new Vector3(massMorph) + (q);
        // The middle spine blends 90% of the chest shape with 10% of the waist shape, sitting
        // between the chest and the lower spine.
        this.character.MiddleSpine.Morph = new Vector3(massMorph) + 0.9f * q + 0.1f * y;
        this.character.LowerSpine.Morph = new Vector3(massMorph) + (y);
        this.character.Neck.Morph = new Vector3(massMorph) + (q);
        Vector3 e = new Vector3(j);
        // Female hips grow by 1 + 3·BodyMassIndex when that index is positive and keep 30% on X;
        // male hips are scaled by 4 with X halved, giving (2j, 4j, 4j).
        if (a.Gender == telriNor.CharacterAnimation.Gender.Female)
        {
            if (a.BodyMassIndex > 0f)
            {
                e *= 1 + a.BodyMassIndex * 3f;
            }
            e.X *= 0.3f;
        }
        else
        {
            e *= 4f;
            e.X *= 0.5f;
        }
        this.character.Root.Morph = new Vector3(massMorph) + (e);
        // Thighs add 30% of the hip morph. Shins take the smaller of body mass and thigh morph,
        // which is the body-mass value unless HipsSize + p is negative.
        float w = massMorph + 0.3f * j;
        this.character.LThigh.Morph = new Vector3(w);
        this.character.RThigh.Morph = new Vector3(w);
        float r = System.Math.Min(massMorph, w);
        this.character.LShin.Morph = new Vector3(r);
        this.character.RShin.Morph = new Vector3(r);
        // Arm bone lengths along X come straight from the profile, unlike the ratio-based scales
        // above.
        this.character.LShoulder.LocalScale = new Vector3(profile.UpperArmScale, 1f, 1f);
        this.character.RShoulder.LocalScale = new Vector3(profile.UpperArmScale, 1f, 1f);
        this.character.LForearm.LocalScale = new Vector3(profile.ForearmScale, 1f, 1f);
        this.character.RForearm.LocalScale = new Vector3(profile.ForearmScale, 1f, 1f);
    }
    /// <summary>
    /// Returns (e^a − 1)·morphScale. This is zero at a = 0, negative but above -morphScale for
    /// negative a, and grows quickly for positive a.
    /// </summary>
    private float ExponentialMorph(float a)
    {
        return ((float)System.Math.Exp((double)a) - 1) * this.morphScale;
    }
    /// <summary>
    /// Scales the input linearly by morphScale, so 1 becomes 0.02.
    /// </summary>
    private float LinearMorph(float a)
    {
        return a * this.morphScale;
    }
}
