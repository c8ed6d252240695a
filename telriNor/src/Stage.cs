using System;
using System.Collections.Generic;
using System.Xml;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public abstract class Stage : MocapFilterTask
{
    protected Stage(telriNor.MotionCapture.MocapContext context) : base(context) {}

    #region Methods
    public sealed override void Run() {
        OnStart();
        LastFrame = BeginFrame;
        Context.CurrentFrame = BeginFrame;
    }

    protected void Advance() {
        // EndFrame is inclusive: BeginFrame 0 and EndFrame 3 visit 0,1,2,3, and the next call
        // finishes. The frame also stops at FramesCount - 1.
        if(Context.CurrentFrame < EndFrame && Context.CurrentFrame < Context.FramesCount - 1 && !IsFinished) {
            LastFrame++;
            Context.CurrentFrame = LastFrame;
            return;
        }

        Finish();
        RaiseCompleted();

        IsFinished = true;
    }

    #endregion
}
