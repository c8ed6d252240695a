/*
 * Lists where a hint is placed: chosen automatically or at one of four corners.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace cytaRia.Hint
{
  public enum HintPosition { Auto, LeftTop, LeftBottom, RightTop, RightBottom }
}
