using System;
using System.Collections.Generic;
using System.Xml;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class FootTrackingStep : SolverConfigBase
{
    #region Overrides
    protected override void Initialize(CharacterModel options) {
        base.Initialize(options);

        if(options.FootTrackingEnabled) {
            Source.AddBone(options.Character3D.RFoot, 0.1f, 0f, 0f);
        }

        // The right leg is added whether or not foot tracking is enabled; InitializeLimbs runs
        // after limbs is filled.
        limbs.Add(Source.GetCharacter().RightLeg);
        InitializeLimbs();
    }
    #endregion

}
