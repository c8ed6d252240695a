/*
 * Drags the end of one arm or leg with inverse kinematics. A selected bone is first mapped to the
 * limb that contains it, and the selection moves to that limb's end bone. A left press on the
 * SelectionPlacer handle then starts a drag. Each mouse move turns the pixel offset since the
 * press into a world offset at the end point's screen depth and masks it per axis. The limb is
 * then set to reach the new point with the twist captured at the press, and the character and
 * editor are told the pose changed. Mouse up clears the drag state and releases capture.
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
    public class IKMoveTool : ToolBase
    {
        SelectionPlacer toolVisualizer;
        public Color ToolPressedColor = Color.Orange;

        Vector2 point; // initial mouse point
        Vector3 initialTranslation;
        float initialTwist; // in radians
        Vector3 translationDelta;
        bool isMoving;
        /// <summary>
        /// Per-axis multiplier copied from the visualizer's Mask at drag start; multiplying the
        /// world offset by it componentwise drops the axes the grabbed handle does not move.
        /// </summary>
        Vector3 mask;
        Limb3D selectedLimb;

        /// <summary>
        /// Selects LimbPoseOptimizer2 plus Limb3D.Set and Clamp instead of
        /// LimbPoseOptimizer.Optimize.
        /// </summary>
        readonly bool FAST_IK = true;

        protected override void LoadContent()
        {
            toolVisualizer = new SelectionPlacer(scene);
            toolVisualizer.RegisterScene(scene);
        }

        protected override void OnAttach()
        {
            // The handle is only shown when a bone is already selected.
            if (character.Selection != null)
            {
                RefineSelection();
                scene.Insert(1, toolVisualizer);
                animationEditor.Invalidate();
            }
        }

        void RefineSelection()
        {
            // The limbs are checked in this order and each match overwrites selectedLimb, so the
            // last matching limb wins.
            selectedLimb = null;
            RefineSelection(character.LeftArm);
            RefineSelection(character.RightArm);
            RefineSelection(character.LeftLeg);
            RefineSelection(character.RightLeg);

            // With no match the left arm is chosen and its end bone selected, so selectedLimb is
            // never null after this call.
            if (selectedLimb == null)
            {
                selectedLimb = character.LeftArm;
                character.Selection = selectedLimb.EndBone;
            }
        }
        void RefineSelection(Limb3D limb)
        {
            // Any of the limb's parent, child or end bone, or the end bone's first child, counts
            // as belonging to the limb; the selection is then normalised to the end bone so the
            // handle sits there.
            if (character.Selection.Equals(limb.ParentBone) ||
                character.Selection.Equals(limb.ChildBone) ||
                character.Selection.Equals(limb.EndBone) ||
                character.Selection.Equals(limb.EndBone.Children[0]))
            {
                selectedLimb = limb;
                character.Selection = selectedLimb.EndBone;
            }
        }

        protected override void OnDetach()
        {
            if (character.Selection != null)
            {
                scene.Remove(toolVisualizer);
            }
            animationEditor.Invalidate();
        }

        void StartMove(Vector3 mask)
        {
            this.mask = mask;
            animationEditor.Capture = true;
            isMoving = true;

            initialTranslation = this.selectedLimb.EndPoint;
            initialTwist = selectedLimb.TwistInRadians;

            // The solver's outputs replace both values just read, and the limb is set to them and
            // clamped, so the drag starts from a pose that matches the stored end point and twist.
            if (FAST_IK)
            {
                LimbPoseOptimizer2.Solve(selectedLimb, character.CurrentPose, out initialTranslation, out initialTwist);
                Matrix[] absolutePose = character.ToAbsolutePose(character.CurrentPose);
                selectedLimb.Set(initialTranslation, initialTwist, character.CurrentPose, absolutePose);
                selectedLimb.Clamp(character.CurrentPose);
            }

            character.OnCurrentPoseChanged();

            animationEditor.Invalidate();
        }

        public override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                point = animationEditor.ToBackBufferCoords(e.Location);
                SceneComponent handler = scene.HitTest(point);

                // Clicking empty space clears the selection and hides the handle.
                if (handler == null)
                {
                    character.Selection = null;
                    scene.Remove(toolVisualizer);
                    animationEditor.Invalidate();
                }

                else if (handler is BoneVisual)
                {
                    // The handle is added only when nothing was selected before, so switching from
                    // one bone to another does not add it twice.
                    if (character.Selection == null)
                        scene.Add(toolVisualizer);
                    character.Selection = (handler as BoneVisual).GetBone();
                    RefineSelection();
                    animationEditor.Invalidate();
                }

                else if (handler is ColoredModel)
                {
                    // Only models belonging to this tool's visualizer start a drag; other colored
                    // models are ignored.
                    if (toolVisualizer.IsMine(handler))
                        StartMove(toolVisualizer.Mask);
                }
            }
        }

        public override void OnMouseMove(MouseEventArgs e)
        {
            if (isMoving)
            {
                Vector2 newPoint = animationEditor.ToBackBufferCoords(e.Location);
                // Offsets are measured from the press point, not from the previous move, so each
                // step recomputes the pose from the same start. Example: press at (100, 200),
                // cursor now at (130, 190) gives translationDelta (30, -10, 0).
                Vector2 screenDelta = point - newPoint;
                
                this.translationDelta.X = -screenDelta.X;
                this.translationDelta.Y = -screenDelta.Y;
                this.translationDelta.Z = 0;

                // Projecting the start point keeps its screen depth; adding the pixel offset with
                // Z 0 and unprojecting gives the world point under the cursor at that same depth.
                Vector3 initialDepthInScreenSpace = scene.Project(initialTranslation);
                Vector3 newPosInScreenSpace = initialDepthInScreenSpace + translationDelta;
                Vector3 newPosInWorldSpace = scene.Unproject(newPosInScreenSpace);

                Vector3 delta = newPosInWorldSpace - initialTranslation;
                // For instance a mask of (1, 0, 0) keeps only the world X part of the offset.
                Vector3 maskedDelta = delta * this.mask;

                Matrix[] absolutePose = character.ToAbsolutePose(character.CurrentPose);
                if (FAST_IK)
                {
                    // The twist stays at its press value while the end point moves; Clamp then
                    // applies the limb's limits to the current pose.
                    selectedLimb.Set(initialTranslation + maskedDelta, this.initialTwist, character.CurrentPose, absolutePose);
                    selectedLimb.Clamp(character.CurrentPose);
                }
                else
                {
                    LimbPoseOptimizer.Optimize(this.selectedLimb, initialTranslation + maskedDelta, initialTwist, character.CurrentPose);
                }

                character.OnCurrentPoseChanged();

                animationEditor.OnPoseChanged();
                animationEditor.Invalidate();
            }
        }

        public override void OnMouseUp(MouseEventArgs e)
        {
            if (isMoving)
            {
                // Clears the drag start so the next press begins fresh; releasing capture stops
                // mouse events from outside the control arriving here.
                this.initialTranslation = Vector3.Zero;
                this.initialTwist = 0f;
                this.translationDelta = Vector3.Zero;
                animationEditor.Capture = false;
                this.point = Vector2.Zero;
                this.toolVisualizer.HandleFKOrRotation();
                animationEditor.Invalidate();
                isMoving = false;
            }
        }
    }   
}
