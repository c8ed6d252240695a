/*
 * Edits the character root through a SceneRotationAdjuster that sits in the scene while the tool
 * is attached. A left press decides the mode: the dragger starts a rotation drag, and any other
 * part of the adjuster starts a translation drag constrained by its Mask. Each move recomputes the
 * root translation or rotation from the values stored at the press, then notifies the character
 * and the editor and repaints. Mouse up ends both modes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Forms;

using telriNor.SceneGraph;
using telriNor.CharacterAnimation;

namespace telriNor.AnimationEditor
{
    /// <summary>
    /// Moves the character root with a translation gizmo, and rotates the root through the
    /// visualizer's dragger ring.
    /// </summary>
    public class MoveTool : ToolBase
    {
        SceneRotationAdjuster toolVisualizer;
        Vector2 point; // initial mouse point
        Vector3 initialTranslation;
        Vector3 translationDelta;
        bool isMoving;
        Vector3 mask;
        bool isRotating;
        /// <summary>
        /// Root rotation at the press; every rotation step is combined with this fixed value, so
        /// steps replace each other rather than accumulate.
        /// </summary>
        Quaternion initialRotation;

        protected override void LoadContent()
        {
            toolVisualizer = new SceneRotationAdjuster(scene);
            toolVisualizer.RegisterScene(scene);
        }

        protected override void OnAttach()
        {
            scene.Insert(1, toolVisualizer);
            animationEditor.Invalidate();
        }

        protected override void OnDetach()
        {
            scene.Remove(toolVisualizer);
            animationEditor.Invalidate();
        }

        public override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                point = animationEditor.ToBackBufferCoords(e.Location);
                SceneComponent handler = scene.HitTest(point);

                // Compares references, whatever equality operators apply. The dragger is tested
                // before IsMine, so a hit on it starts a rotation, not a move.
                if ((object)handler == (object)this.toolVisualizer.dragger)
                {
                    initialRotation = character.CurrentPose.Rotations[character.Root.Index];
                    toolVisualizer.dragger.pivotOffset = -character.BindPose.Translation;
                    
                    // World up rotated by the inverse of the press-time root rotation, handed to
                    // BeginDrag together with the root bone and the press point.
                    Vector3 lookAt = Vector3.Transform(Vector3.UnitY, Quaternion.Inverse(initialRotation));

                    toolVisualizer.dragger.BeginDrag(character.Root, lookAt, point);
                    toolVisualizer.dragger.Tint = toolVisualizer.ActiveTint;
                    animationEditor.Capture = true;
                    isRotating = true;
                    animationEditor.Invalidate();
                }
                else if (toolVisualizer.IsMine(handler))
                {
                    mask = toolVisualizer.Mask;
                    // Stored as an offset from the bind-pose translation; moves add the bind
                    // translation back, so a zero offset returns the root to its bind position.
                    initialTranslation = character.CurrentPose.Translation - character.BindPose.Translation;
                    translationDelta = Vector3.Zero;
                    animationEditor.Capture = true;
                    isMoving = true;
                    animationEditor.Invalidate();
                }
            }
        }
        public override void OnMouseMove(MouseEventArgs e)
        {
            Vector2 newPoint = animationEditor.ToBackBufferCoords(e.Location);

            if (isMoving)
            {
                // Offsets run from the press point: with press (50, 80) and cursor (60, 80),
                // translationDelta becomes (10, 0, 0).
                Vector2 screenDelta = point - newPoint;
                
                this.translationDelta.X = -screenDelta.X;
                this.translationDelta.Y = -screenDelta.Y;
                this.translationDelta.Z = 0;

                // The pixel offset is unprojected at the screen depth of initialTranslation, and
                // the mask then keeps only the axes of the grabbed handle.
                Vector3 initialDepthInScreenSpace = scene.Project(initialTranslation);
                Vector3 newPosInScreenSpace = initialDepthInScreenSpace + translationDelta;
                Vector3 newPosInWorldSpace = scene.Unproject(newPosInScreenSpace);

                Vector3 delta = newPosInWorldSpace - initialTranslation;
                Vector3 maskedDelta = delta * this.mask;
                character.CurrentPose.Translation = initialTranslation + maskedDelta + character.BindPose.Translation;
                character.OnCurrentPoseChanged();

                animationEditor.OnPoseChanged();
                animationEditor.Invalidate();
            }

            if (isRotating)
            {
                // q is combined with the fixed initialRotation on every move, so the root never
                // stacks up per-step rotations.
                Quaternion q = toolVisualizer.dragger.ComputeRotation(newPoint);

                Quaternion q2 = q * initialRotation;
                character.CurrentPose.Rotations[character.Root.Index] = q2;
                
                character.OnCurrentPoseChanged();
                animationEditor.OnPoseChanged();
                animationEditor.Invalidate();
            }
        }

        public override void OnMouseUp(MouseEventArgs e)
        {
            // One handler ends either mode and resets all drag state, including the press point.
            if (isMoving || isRotating)
            {
                this.initialRotation = Quaternion.Identity;
                this.initialTranslation = Vector3.Zero;
                this.translationDelta = Vector3.Zero;
                animationEditor.Capture = false;
                this.point = Vector2.Zero;
                this.toolVisualizer.HandleFKOrRotation();
                animationEditor.Invalidate();
                isMoving = false;
                isRotating = false;
            }
        }
    }
}
