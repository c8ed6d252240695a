/*
 * Lets the user drag a screen-space marker to re-aim the selected bone. The marker sits at the
 * bone's first child, so a leaf selection is moved up to its parent. Pressing the marker saves the
 * bone's rotations over the strobe range and the child's world position. Each move turns the mouse
 * offset into a world displacement. It resets the current pose to the saved begin-frame rotation
 * and calls character.ZCorrect with the camera position and that displacement. The resulting
 * rotation change is then applied to the later strobe frames, clamped by the joint limit.
 */
using System;
using System.Windows.Forms;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

namespace telriNor.AnimationEditor
{
	public class ZCorrectTool : ToolBase
	{
		AxisMarkers toolVisualizer;

		Vector2 point;
		/// <summary>
		/// Indexed by absolute frame number; holds a single current-pose entry when the trajectory
		/// is empty.
		/// </summary>
		Quaternion[] initialRotations;
		/// <summary>
		/// World position of the selection's first child at press time; every move is measured from
		/// it.
		/// </summary>
		Vector3 initialTranslation;
		bool isMoving;
		
		public Color ToolPressedColor = Color.Orange;
		
		public ZCorrectTool ()
		{
		}
		
		protected override void LoadContent()
		{
            toolVisualizer = new AxisMarkers();
            toolVisualizer.Initialize(scene);
		}

		protected override void OnAttach()
		{
            if (character.Selection != null)
            {
	            // The marker needs a child bone, so a leaf selection is replaced by its parent.
	            if(character.Selection.Children.Count == 0)
	                character.Selection = character.Selection.Parent;

                toolVisualizer.SetTransform(character.Selection.Children[0].GetAbsoluteTransform());
                // Inserted at index 1 of the scene.
                scene.Insert(1, toolVisualizer);
                animationEditor.Invalidate();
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

		public override void OnMouseDown(MouseEventArgs e) 
		{
        	if (e.Button == MouseButtons.Left)
        	{
            	point = animationEditor.ToBackBufferCoords(e.Location);

            	
            	var handle = scene.HitTest(point);
            	if(handle == null)
            	{
					// Clicking empty space clears the selection and removes the marker.
					character.Selection = null;
					scene.Remove(toolVisualizer);
					animationEditor.Invalidate();
					return;
            	}

            	if(handle is BoneVisual)
            	{
	            	// The marker is added back only when nothing was selected, which is the case
	            	// after an empty-space click removed it.
	            	if(character.Selection == null)
					scene.Add(toolVisualizer);
					
	            	var boneHandle = handle as BoneVisual;
	            	character.Selection = boneHandle.GetBone();
	            	if(character.Selection.Children.Count == 0)
	                	character.Selection = character.Selection.Parent;

	                toolVisualizer.SetTransform(character.Selection.Children[0].GetAbsoluteTransform());
		            animationEditor.Invalidate();
	            }
	            else
            	if(handle == toolVisualizer)
            	{
					// Pressing the marker starts a drag: the arrow is tinted, and the starting
					// rotations and child position are saved.
					toolVisualizer.MainArrow.Tint = ToolPressedColor;
                	CopyInitialRotations();
                	initialTranslation = character.Selection.Children[0].GetAbsoluteTransform().Translation;

                	animationEditor.Capture = true;
					isMoving = true;
	                animationEditor.Invalidate();
            	}
            }
		}
		
		Vector3 GetViewDirection() 
		{ 
			var boneTransform = character.Selection.GetAbsoluteTransform();
			var childTransform = character.Selection.Children[0].GetAbsoluteTransform();

			// Midpoint between the bone and its first child; the returned unit vector points from
			// the default camera to it.
			Vector3 centerOfSelection = (childTransform.Translation+boneTransform.Translation)*0.5f;
			
			Vector3 viewVectorToCenter = centerOfSelection - scene.DefaultCamera.Position;
			viewVectorToCenter.Normalize();
			
			return viewVectorToCenter;
		}
		


		public override void OnMouseMove(MouseEventArgs e)
		{
			if (!isMoving) {
				return;
			}

			// Negated below, so v3 is the cursor offset since the press; a move from (100,100) to
			// (110,95) gives v3 = (10,−5,0).
			Vector2 v = point - animationEditor.ToBackBufferCoords (e.Location);
			Vector3 v3 = new Vector3 ();
			v3.X = -v.X;
			v3.Y = -v.Y;
			v3.Z = 0;

			// The offset is added to the projected position, which keeps its depth, so
			// unprojecting gives a point at the same depth and dv is the world-space drag.
			Vector3 p = scene.Project (initialTranslation);
            var np = p + v3;
            var up = scene.Unproject(np);
            var dv = up - initialTranslation;

			var strobeRange = scene.Character3DVisualizer.StrobeRange;
		        int beginFrame = strobeRange.BeginFrame;

			// Restoring the saved rotation first makes each move start from the press state rather
			// than from the previous move.
			character.CurrentPose.Rotations[character.Selection.Index] = initialRotations [beginFrame];

            character.ZCorrect (scene.DefaultCamera.Position, dv);

			Quaternion dr = character.CurrentPose.Rotations [character.Selection.Index];
			
			// The rotation change made by ZCorrect, expressed as a delta to compose with each
			// later frame's saved rotation.
			Quaternion q = dr * Quaternion.Inverse (initialRotations [beginFrame]);

            ApplyRotationToStrobeRange(q);

			// The marker follows the moved child and is re-aimed along the camera-to-bone
			// direction.
			toolVisualizer.SetTransform(character.Selection.Children[0].GetAbsoluteTransform());
			toolVisualizer.AxisDirection = GetViewDirection ();

			character.OnCurrentPoseChanged ();
			animationEditor.OnPoseChanged ();
			animationEditor.Invalidate ();
		}

		void CopyInitialRotations()
		{
        	var strobeRange = scene.Character3DVisualizer.StrobeRange;
        	var trajectory = scene.Character3DVisualizer.Trajectory.poseSequence;
        	initialRotations = new Quaternion[trajectory.GetCount()];
        	for (var frame = strobeRange.BeginFrame; frame <= strobeRange.EndFrame
            	&& frame < trajectory.GetCount(); frame++)
			{
            	ref var rotation = ref initialRotations[frame];
            	rotation = trajectory.GetPose(frame).Rotations[character.Selection.Index];
	        }
	        // With an empty trajectory, the array becomes one element holding the current pose
	        // rotation, read through index BeginFrame in OnMouseMove.
	        if(trajectory.GetCount() == 0)
	        {
				initialRotations = new Quaternion[1];
            	ref var rotation = ref initialRotations[0];
            	rotation = character.CurrentPose.Rotations[character.Selection.Index];
			}
		}

		void ApplyRotationToStrobeRange(Quaternion localRotationDelta)
		{
        	var strobeRange = scene.Character3DVisualizer.StrobeRange;
        	var trajectory = scene.Character3DVisualizer.Trajectory.poseSequence;

        	if (strobeRange.EndFrame <= strobeRange.BeginFrame)
            	return;

        	// The begin frame is skipped; unlike RotateTool, every later frame is clamped by the
        	// joint limit, whatever the selection.
        	for (var frame = strobeRange.BeginFrame + 1; frame <= strobeRange.EndFrame
            	&& frame < trajectory.GetCount(); frame++)
        	{
            	ref var pose = ref trajectory.GetPose(frame).Rotations[character.Selection.Index];
            	pose = character.Selection.Limit.Clamp(localRotationDelta * initialRotations[frame]); 
           	}
		}

		public override void OnMouseUp(MouseEventArgs e)
		{
			// A release without a drag changes nothing.
			if(isMoving)
			{
				initialRotations = null;
				initialTranslation = Vector3.Zero;
				animationEditor.Capture = false;
				point = Vector2.Zero;
				toolVisualizer.ConfigureModels();
				animationEditor.Invalidate();
				isMoving = false;
			}
		}
	}
}
