/*
 * Draws a character's pose sequence as a chain of stretched instanced primitives, one per pose,
 * each spanning from the previous pose's position to the current one. Positions come through the
 * character's selection transform when one exists, otherwise from the raw pose translation.
 * Segments inside the active clip are opaque red and those inside the blend clip are translucent
 * pink. The rest are translucent pink or hidden, depending on the blend clip's length.
 */
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

public sealed class TrajectoryRenderer : InstancedMeshRenderer
{
    public bool isEnabled;
    public IPoseSequence poseSequence;
    public Character3D character;
    public TimelineClip activeClip;
    public TimelineClip blendClip;

    public override void Initialize(Scene scene)
    {
        poseSequence = null;
        
        base.Initialize(scene);

        this.Tint = Color.Red;
        this.IsVisible = false;
    }

    public override void Update(Scene scene)
    {}

    public override void Draw(Scene scene)
    {
        // activeClip is read below without a null check, so it must be set whenever this branch
        // runs.
        if (isEnabled && poseSequence != null && poseSequence.GetCount() > 0)
        {
            // Visually represent position and position change of the character
            Vector3 pre_pos;
            
            if (character != null && character.Selection != null)
            {
                // Starting at pose 0 makes the first segment zero length.
                pre_pos = character.Selection.GetAbsoluteTransform(poseSequence.GetPose(0)).Translation;
            }
            else
            {
                pre_pos = poseSequence.GetPose(0).Translation;
            }
            
            var charts = new List<InstancedMeshRenderer.InstanceData>(poseSequence.GetCount());

            var min_color = Color.Pink.ToVector4();

            var outsideAlpha = 0f;
            // Segments outside both clips show at 0.7 alpha only when there is no blend clip or it
            // spans fewer than 3 frames; otherwise alpha 0 drops them.
            if (blendClip == null || (blendClip.EndFrame - blendClip.BeginFrame) < 3) { outsideAlpha = 0.7f; }

            for (var i = 0; i < poseSequence.GetCount(); i++)
            {
                var cur = poseSequence.GetPose(i);

                if (cur != null)
                {
                    Matrix cur_mat;
                    
                    if (character != null && character.Selection != null)
                    {
                        cur_mat = character.Selection.GetAbsoluteTransform(cur);
                    }
                    else
                    {
                        cur_mat = Matrix.CreateTranslation(cur.Translation);
                    }
                
                    var cur_pos = cur_mat.Translation;
                    var dist = cur_pos - pre_pos;
                    var rot_mat = VectorMath.RotationMatrixBetween(GradientPrimitive.GetUpOffset(), dist);
                    // Stretches the primitive's up extent to the segment length: an up offset of
                    // length 2 and a step of 1 unit give 0.5.
                    var scale_factor = dist.Length() / GradientPrimitive.GetUpOffset().Length();
                    
                    var chart = new InstancedMeshRenderer.InstanceData();
                    chart.World = Matrix.CreateScale(0.4f, scale_factor, 0.4f) *
                                  rot_mat * Matrix.CreateTranslation(pre_pos);
                    chart.Tint = min_color;
                    chart.Tint.W = outsideAlpha;
                    // Frame bounds are exclusive at both ends; the active-clip test comes after
                    // this one, so it wins where the clips overlap.
                    if (blendClip != null && i > blendClip.BeginFrame && i < blendClip.EndFrame)
                    {
                        chart.Tint = Color.Pink.ToVector4();
                        chart.Tint.W = 0.7f;
                    }

                    if (i > activeClip.BeginFrame && i < activeClip.EndFrame)
                    {
                        chart.Tint = Color.Red.ToVector4();
                        chart.Tint.W = 1.0f;
                    }

                    // Null poses are skipped without updating pre_pos, so the next segment bridges
                    // the gap.
                    pre_pos = cur_mat.Translation;

                    if (chart.Tint.W > 0.0f)
                        charts.Add(chart);
                }
            }
            DrawLit(scene, charts.ToArray());
        }
    }

    protected override SkinnedVertex2[] CreateVertices()
    {
        return GradientPrimitive.CreateDefaultVertices();
    }
}
