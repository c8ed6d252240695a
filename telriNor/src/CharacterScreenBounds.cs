/*
 * Computes screen-space rectangles around a posed 3D character as seen by a camera.
 * GetCharacterBounds first derives a pixel margin from the projected size of 60% of the left
 * shin's offset length at the root's distance. It then projects ten joints, grows a min/max box
 * from those whose projected depth lies in 0 to 1, pads the box by the margin and clamps it to the
 * camera resolution. UnionRectangles and GetSpineBounds are separate helpers: one merges two
 * rectangles, the other builds a square centred on the middle spine.
 */
using System;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.Optics;

public sealed class CharacterScreenBounds
{
    public static Rectangle GetCharacterBounds(Character3D character, Matrix[] absolutePose, Camera camera)
    {
        int margin = ComputeScreenScale(character, absolutePose, camera);
        return ComputeBodyBounds(character, absolutePose, camera, margin);
    }

    public static int ComputeScreenScale(Character3D character, Matrix[] absolutePose, Camera camera)
    {
        Vector3 shinOffset = character.LShin.Offset;
        // Example: a shin offset of length 0.5 gives a size of 0.3, which camera.Project converts
        // using the root's distance; the absolute result is rounded up and raised to 1 if smaller.
        float size = shinOffset.Length() * 0.6f;
        Vector3 toRoot = absolutePose[0].Translation - camera.Position;
        float scale = camera.Project(size, toRoot.Length());
        scale = (float)Math.Ceiling((double)Math.Abs(scale));
        if (scale < 1f)
        {
            scale = 1f;
        }
        return (int)scale;
    }

    public static Rectangle ComputeBodyBounds(Character3D character, Matrix[] absolutePose, Camera camera, int margin)
    {
        // The box starts inverted, with min at the resolution and max at 0. If no joint lands in
        // the depth range, ClampBounds widens that box to the full screen.
        int minX = camera.ResolutionWidth;
        int maxX = 0;
        int minY = camera.ResolutionHeight;
        int maxY = 0;
        // The sampled joints are the root, each forearm and shin, and the first child of each
        // forearm, each shin and the neck.
        ExpandBounds(character.Root.Index, absolutePose, camera, ref minX, ref maxX, ref minY, ref maxY);
        ExpandBounds(character.LForearm.Children[0].Index, absolutePose, camera, ref minX, ref maxX, ref minY, ref maxY);
        ExpandBounds(character.RForearm.Children[0].Index, absolutePose, camera, ref minX, ref maxX, ref minY, ref maxY);
        ExpandBounds(character.LShin.Children[0].Index, absolutePose, camera, ref minX, ref maxX, ref minY, ref maxY);
        ExpandBounds(character.RShin.Children[0].Index, absolutePose, camera, ref minX, ref maxX, ref minY, ref maxY);
        ExpandBounds(character.Neck.Children[0].Index, absolutePose, camera, ref minX, ref maxX, ref minY, ref maxY);
        ExpandBounds(character.LForearm.Index, absolutePose, camera, ref minX, ref maxX, ref minY, ref maxY);
        ExpandBounds(character.RForearm.Index, absolutePose, camera, ref minX, ref maxX, ref minY, ref maxY);
        ExpandBounds(character.LShin.Index, absolutePose, camera, ref minX, ref maxX, ref minY, ref maxY);
        ExpandBounds(character.RShin.Index, absolutePose, camera, ref minX, ref maxX, ref minY, ref maxY);
        return ClampBounds(camera, minX, maxX, minY, maxY, margin);
    }

    private static void ExpandBounds(int boneIndex, Matrix[] absolutePose, Camera camera, ref int minX, ref int maxX, ref int minY, ref int maxY)
    {
        Vector3 projected = camera.Project(absolutePose[boneIndex].Translation);
        // Points whose projected depth lies outside 0 to 1 are ignored rather than clamped.
        if (0f <= projected.Z && projected.Z <= 1f)
        {
            // Min uses floor and max uses ceiling, so fractional positions are covered; e.g. an X
            // of 12.3 can set minX to 12 or maxX to 13.
            if (projected.X <= minX)
            {
                minX = (int)Math.Floor((double)projected.X);
            }
            if (projected.X > maxX)
            {
                maxX = (int)Math.Ceiling((double)projected.X);
            }
            if (projected.Y <= minY)
            {
                minY = (int)Math.Floor((double)projected.Y);
            }
            if (projected.Y > maxY)
            {
                maxY = (int)Math.Ceiling((double)projected.Y);
            }
        }
    }

    private static Rectangle ClampBounds(Camera camera, int minX, int maxX, int minY, int maxY, int margin)
    {
        // Each side is padded by the margin, then clamped to the range 0 to the resolution, and
        // max is forced to be at least min.
        minX -= margin;
        minY -= margin;
        maxX += margin;
        maxY += margin;
        minX = Math.Max(0, minX);
        minX = Math.Min(camera.ResolutionWidth, minX);
        minY = Math.Max(0, minY);
        minY = Math.Min(camera.ResolutionHeight, minY);
        maxX = Math.Min(camera.ResolutionWidth, maxX);
        maxY = Math.Min(camera.ResolutionHeight, maxY);
        maxX = Math.Max(minX, maxX);
        maxY = Math.Max(minY, maxY);
        // An axis narrower than the margin falls back to the full resolution. Example: width 640,
        // margin 4, minX 636 and maxX 638 gives 638 < 640, so the range becomes 0 to 640.
        if (maxX < minX + margin)
        {
            minX = 0;
            maxX = camera.ResolutionWidth;
        }
        if (maxY < minY + margin)
        {
            minY = 0;
            maxY = camera.ResolutionHeight;
        }
        return new Rectangle(minX, minY, maxX - minX, maxY - minY);
    }

    public static Rectangle UnionRectangles(Rectangle first, Rectangle second)
    {
        // Returns the smallest rectangle covering both inputs. Empty inputs are not skipped, so a
        // default Rectangle pulls the union to the origin.
        Rectangle result = default(Rectangle);
        result.X = Math.Min(first.X, second.X);
        result.Y = Math.Min(first.Y, second.Y);
        int right = Math.Max(first.Right, second.Right);
        int bottom = Math.Max(first.Bottom, second.Bottom);
        result.Width = right - result.X;
        result.Height = bottom - result.Y;
        return result;
    }

    public static Rectangle GetSpineBounds(Character3D character, Pose3D pose, Camera camera)
    {
        Rectangle bounds = default(Rectangle);
        Vector3 spine = character.MiddleSpine.GetAbsoluteTransform(pose).Translation;
        Vector3 projected = camera.Project(spine);
        float distance = (camera.Position - spine).Length();
        // The half size is 0.75 of the character's projected height at the spine's distance; e.g.
        // a projected height of 100 gives a 150 by 150 square. The square is not clamped to the
        // screen, so X and Y may be negative.
        int halfSize = (int)Math.Round((double)(0.75f * camera.Project(character.Height, distance)));
        bounds.Width = halfSize * 2;
        bounds.Height = halfSize * 2;
        bounds.X = (int)Math.Round((double)projected.X) - halfSize;
        bounds.Y = (int)Math.Round((double)projected.Y) - halfSize;
        return bounds;
    }
}
