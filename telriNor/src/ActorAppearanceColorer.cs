using System;
using System.Collections.Generic;
using System.Xml;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class ActorAppearanceColorer : ColorPoseOptimizer
    {
    #region Fields

    private readonly bool handsFromHeadColor;

    #endregion

    #region Constructors

    public ActorAppearanceColorer(bool handsFromHeadColor) {
        this.handsFromHeadColor = handsFromHeadColor;
    }
    #endregion

    #region Overrides

    protected override void ApplyColorAppearance(Color color, ActorAppearance appearance) {
        // Head is set first so the copies below take the new colour. Arms follow the head only for
        // TShirt; hands only when the flag is set.
        appearance.HeadColor = color;
        if (appearance.ClothingModel == ClothingModel.TShirt) {
            appearance.ArmsColor = appearance.HeadColor;

            if (this.handsFromHeadColor)
                appearance.HandsColor = appearance.HeadColor;
        }
    }

    public override void OnAppearanceApplied(ActorAppearance appearance) {
        // Copies hands regardless of the clothing model.
        if (this.handsFromHeadColor)
            appearance.HandsColor = appearance.HeadColor;
    }
    #endregion
}
