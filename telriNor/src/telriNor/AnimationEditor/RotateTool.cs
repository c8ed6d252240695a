/*
 * Turns mouse drags into a rotation of the selected bone by showing a rotation gizmo and editing
 * the bone's local rotation. OnMouseDown hit-tests the scene. A handle press saves the starting
 * rotations of the current pose and of every strobe-range frame, and starts a drag. Each
 * OnMouseMove builds one rotation delta from the press point to the cursor. It composes that delta
 * with the saved rotations, so the deltas do not add up over successive moves. It then writes the
 * result to the current pose and to the later strobe frames. OnMouseUp clears the saved state.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Forms;
using telriNor.CharacterAnimation;

namespace telriNor.AnimationEditor
{
	public class RotateTool : ToolBase
	{
    	TransformGizmo toolVisualizer;

    	/// <summary>
    	/// Back-buffer position of the mouse press; every move measures the drag from here.
    	/// </summary>
    	Vector2 point;
    	Quaternion rotationDelta = Quaternion.Identity;
    	/// <summary>
    	/// Indexed by absolute frame number and sized to the whole trajectory, but filled only
    	/// inside the strobe range.
    	/// </summary>
    	Quaternion[] initialLocalRotations;
    	Quaternion initialLocalRotation = Quaternion.Identity;
    	bool isRotating;
    	/// <summary>
    	/// Direction picked on the gizmo at press time; Vector3.One selects free screen-space
    	/// rotation, any other value routes moves through the pressed BoneRotationDragger.
    	/// </summary>
    	Vector3 mask;
    	SceneComponent pressedHandle;
    	Matrix initialAbsoluteTransform;
    	public bool ForceJointLimits = true;
		
		public RotateTool ()
		{
		}
		
		protected override void LoadContent()
		{
           toolVisualizer = new TransformGizmo(scene);
		}

		protected override void OnAttach()
		{
           if(character.Selection==null)
            character.Selection = character.Root;

            // The gizmo goes in just before the last two scene components.
            scene.Insert(scene.Count-2, toolVisualizer);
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

            	var handle = scene.HitTest(point);
            	pressedHandle = handle;

            	if (handle == null)
            	{
                	// Clicking empty space selects the root rather than clearing the selection.
                	character.Selection = character.Root;
                	animationEditor.Invalidate();
                	return;
            	}

            	if (handle is ColoredModel)
            	{
                	// Third column of the view matrix, the camera's z axis in world coordinates,
                	// which TrySelectHandle uses to pick a handle.
                	var view = new Vector3(scene.View.M13, scene.View.M23, scene.View.M33);
                	if (character.Selection != null && toolVisualizer.TrySelectHandle(handle, view))
                	{
                    	// Snapshot taken before the drag; every later delta is composed with this
                    	// value, not with the live pose.
                    	initialLocalRotation = character.CurrentPose.Rotations[character.Selection.Index];
                        CopyInitialRotations();

                    	initialAbsoluteTransform = character.Selection.GetAbsoluteTransform();
                    	rotationDelta = Quaternion.Identity;

                    	animationEditor.Capture = true;
						isRotating = true;
                    	mask = toolVisualizer.selectedDirection;
                    	if (handle is BoneRotationDragger)
                        	((BoneRotationDragger)handle).BeginDrag(character.Selection, toolVisualizer.selectedDirection, point);
	                	animationEditor.Invalidate();
                    	return;
                	}
            	}
            	else if (handle is BoneVisual)
            	{
	            	var boneHandle = handle as BoneVisual;
	            	character.Selection = boneHandle.GetBone();
	            	animationEditor.Invalidate();
	            }  

            }
		}

        float ClampAngle(float angle, float maxAngle)
        {
            return MathHelper.Clamp(angle, -maxAngle, +maxAngle);
        }

		Quaternion ToRotationDelta(Vector2 from, Vector2 to)
		{
        	// The axis length is the drag distance in pixels and is read as degrees, so a 30-pixel
        	// drag gives 30° ≈ 0.524 rad.
        	var axis = GetRotationAxis(from, to);
        	float angle = axis.Length();

        	// convert angle to radians
        	float radAngle = MathHelper.ToRadians(angle);

        	// Keeps the angle just below π, so a long drag cannot flip the rotation to the other
        	// side.
        	radAngle = ClampAngle(radAngle, MathHelper.Pi - VectorMath.AngleTolerance);

        	axis.Normalize();

        	Quaternion result;
        	// A zero-length drag yields identity, which avoids building a rotation from a
        	// normalized zero axis.
        	if (angle < VectorMath.Epsilon)
            	result = Quaternion.Identity;
			else
            	result = Quaternion.CreateFromAxisAngle(axis, radAngle);

        	result.Normalize();

        	return result;
		}

		Vector3 ToWorldScreenNormal(Vector2 position)
		{
            // Find out what direction is "into" the screen.
            var min = new Vector3(position, 0);
            var max = new Vector3(position, 1);
            // Depths 0 and 1 unproject to the near and far points under the cursor, and their
            // difference is the viewing ray.
            min = scene.Unproject(min);
            max = scene.Unproject(max);

            return Vector3.Normalize(max - min);
		}
		
		Vector3 ToWorldDelta(Vector2 from, Vector2 to, float z)
		{
            // Both points are unprojected at the same depth of 0.5, so the difference is the drag
            // as a world-space vector.
            Vector3 p = scene.Unproject(new Vector3(@from, 0.5f));
            Vector3 q = scene.Unproject(new Vector3(to, 0.5f));

        	return q - p;
		}
		
      	Vector3 GetRotationAxis(Vector2 from, Vector2 to)
      	{
        	// Get the movement axis
        	Vector3 axis = ToWorldDelta(from, to, 0);
        	if (axis.Length() < VectorMath.Epsilon)
            	return Vector3.Zero;
			
			axis.Normalize();
			// Rescales the world direction to the pixel distance, so the axis length carries the
			// drag size, not the world scale.
			axis = axis*(to-from).Length();

        	Vector3 normal = ToWorldScreenNormal(from);

        	// The cross product with the viewing ray gives an axis perpendicular to both the drag
        	// and the view; dragging sideways therefore spins about an axis lying in the screen
        	// plane.
        	Vector3 result = Vector3.Cross(axis, normal);

			Matrix parentRotationMatrix = Matrix.Identity;
			if(character.Selection.Parent != null)
			{
				parentRotationMatrix = character.Selection.Parent.GetAbsoluteTransform();
				// Translation is zeroed, so inverting this matrix maps directions without shifting
				// them.
				parentRotationMatrix.Translation = new Vector3(0,0,0);
			}
			
			// Pose rotations are local to the parent, so the world axis is moved into the parent's
			// frame.
			result = Vector3.Transform(result, Matrix.Invert(parentRotationMatrix));
			
			return result;
   		}

		static float GetAngle(Quaternion q)
	    {
	        q.W = MathHelper.Clamp(q.W, -1f, 1f);
			// Gives an angle from 0 to 2π for a unit quaternion; the clamp guards Acos against
			// rounding just outside ±1.
			return (float) (2 * Math.Acos(q.W));
	    }

	    static Vector3 GetAxis(Quaternion q)
	    {
	        q.W = MathHelper.Clamp(q.W, -1f, 1f);
	        var den = (float) Math.Sqrt(1 - q.W*q.W);
	        var result = new Vector3(q.X, q.Y, q.Z);
	        // A near-zero denominator means an almost identity rotation whose axis is undefined,
	        // so the X axis is returned.
	        if (den > VectorMath.Epsilon)
	        	result /= den;
	        else
	            result = new Vector3(1, 0, 0);
			
	        return result;
	    }

	    static Quaternion Clamp(Quaternion q, float maxAngle)
		{
	        q.Normalize();

	        var angle = GetAngle(q);
	        // GetAngle never returns a negative value, so only the upper bound of this clamp can
	        // change the angle.
	        angle = MathHelper.Clamp(angle, -maxAngle, maxAngle);
	        var axis = GetAxis(q);
	        var clampedQ = Quaternion.CreateFromAxisAngle(axis, angle);
	        clampedQ.Normalize();

	        return clampedQ;
	    }

	    /// <summary>
	    /// Limits the delta so that A plus the angle stays within ±angleLimit. A is the angle between
	    /// the limit direction and the bone direction under the initial rotation. Degenerate
	    /// geometry returns q unchanged.
	    /// </summary>
	    Quaternion ClampToPiFromLimit(Quaternion q)
		{
	        q.Normalize();

	        var angle = GetAngle(q);
	        var axis = GetAxis(q);

	        // The rotation is inversed, because the axis is single-sided (has only single direction)
	        if (angle < 0)
	        {
	            angle = -angle;
	            axis = -axis;
	        }

	        var Eps = VectorMath.Epsilon;

	        // Corrected limit direction
	        var correctedLimitDirection = Vector3.Transform(character.Selection.Limit.BoneDirection, initialLocalRotation);
	        var limitDirection = character.Selection.Limit.LimitDirection;

	        var rotatedLimitDirection = limitDirection - axis;
	        var L = rotatedLimitDirection.Length();

	        // Degenerate geometry leaves the delta as it is, as described in the summary.
	        if (L < Eps)
	            return q;

	        var rotatedBoneDirection = correctedLimitDirection - axis;
	        var R = rotatedBoneDirection.Length();
	        if (R < Eps)
	            return q;

	        var angleLimit = 2.9452431f;
	        var A = VectorMath.AngleBetween3D(limitDirection, correctedLimitDirection);

	        var normal = Vector3.Cross(limitDirection, correctedLimitDirection);
	        if(normal.Length() < VectorMath.Epsilon)
	            return q;
	        normal.Normalize();

	        // The sign of the axis against the plane normal tells which way the rotation moves the
	        // bone relative to the limit direction.
	        float planeD = Vector3.Dot(normal, axis);

	        if(Math.Abs(planeD) < Eps)
	            return q;
			
	        planeD = Math.Sign(planeD);
	        // When the axis lies on the negative side, A is negated so that A + angle measures the
	        // distance in the direction of rotation.
	        if(planeD<0)
	            A*=planeD;

	        // Example: A = 1.0 and angle = 2.5 give 3.5, which is above the limit, so angle
	        // becomes angleLimit − 1.0 ≈ 1.945.
	        if (A + angle > angleLimit)
	            angle = angleLimit - A;

	        if (A + angle < -angleLimit)
	            angle = -angleLimit - A;

	        var clampedQ = Quaternion.CreateFromAxisAngle(axis, angle);
	        clampedQ.Normalize();
	        return clampedQ;
	    }

		void ApplyMaskedRotationDelta(Quaternion rotationDelta)
		{
            var q = rotationDelta * initialLocalRotation;
            // The delta is applied whole or not at all: a rotation that costs anything leaves the
            // pose at its last accepted value.
            if (character.Selection.Limit.GetCostOfRotation(q) <= 0)
                ApplyRotationDelta(rotationDelta);
		}

    	void ApplyRotationDelta(Quaternion rotationDelta)
		{
        	var q = rotationDelta * initialLocalRotation;
			// The root is never clamped, and neither is any bone while ForceJointLimits is off.
			if(ForceJointLimits)
			if(character.Selection != character.Root)
			{
        		// Clamp the angle to max value.
        		rotationDelta = ClampToPiFromLimit(rotationDelta);
	            q = rotationDelta * initialLocalRotation;

	            // The delta is clamped first, then the composed rotation is clamped by the joint
	            // limit.
	            q = character.Selection.Limit.Clamp(q);
			}
        	q.Normalize();

        	// Writes through a ref, so the pose array element itself is replaced.
        	ref var target = ref character.CurrentPose.Rotations[character.Selection.Index];
			target = q;
			
            // The sphere shows the hover color while the stored rotation still has a positive
            // limit cost, and the highlight color otherwise.
            if(character.Selection.Limit.GetCostOfRotation(q) > 0)
			{
				toolVisualizer.sphereHandle.Tint = toolVisualizer.hoverColor;
			}
			else
            {
				toolVisualizer.sphereHandle.Tint = toolVisualizer.highlightColor;
            }

            // Propose the same changes to the strobe range, but add the initial local rotation of each
	        // frame.
	        ApplyRotationToStrobeRange(rotationDelta);
		}

		public override void OnMouseMove(MouseEventArgs e)
		{
			if (!isRotating) {
				return;
			}

			var point = animationEditor.ToBackBufferCoords(e.Location);
			if (mask == Vector3.One) {
				// Both arguments are the press point and the current point, not the previous move.
				rotationDelta = ToRotationDelta (this.point, point);
				ApplyRotationDelta (rotationDelta);
			} else {
				var handle = (BoneRotationDragger)this.pressedHandle;
				rotationDelta = handle.ComputeRotation (point);
				ApplyMaskedRotationDelta (rotationDelta);
			}

			// The character is notified before the editor, which then repaints.
			character.OnCurrentPoseChanged ();
			animationEditor.OnPoseChanged ();
			animationEditor.Invalidate ();
		}

		void CopyInitialRotations()
		{
        	var strobeRange = scene.Character3DVisualizer.StrobeRange;
        	var trajectory = scene.Character3DVisualizer.Trajectory.poseSequence;
        	initialLocalRotations = new Quaternion[trajectory.GetCount()];
        	// Frames past the end of the trajectory are skipped, even when the strobe range
        	// reaches beyond it.
        	for (var frame = strobeRange.BeginFrame; frame <= strobeRange.EndFrame
            	&& frame < trajectory.GetCount(); frame++)
			{
            	ref var rotation = ref initialLocalRotations[frame];
            	rotation = trajectory.GetPose(frame).Rotations[character.Selection.Index];
	        }
		}

		void ApplyRotationToStrobeRange(Quaternion localRotationDelta)
		{
        	var strobeRange = scene.Character3DVisualizer.StrobeRange;
        	var trajectory = scene.Character3DVisualizer.Trajectory.poseSequence;

        	// A range of one frame or an empty range needs no propagation.
        	if (strobeRange.EndFrame <= strobeRange.BeginFrame)
            	return;

        	// The begin frame is not written here; each later frame gets the same delta composed
        	// with its own snapshot, clamped under the same conditions as the current pose.
        	for (var frame = strobeRange.BeginFrame + 1; frame <= strobeRange.EndFrame
            	&& frame < trajectory.GetCount(); frame++)
        	{
            	var q = localRotationDelta * initialLocalRotations[frame];

            	if(ForceJointLimits)
            	if(character.Selection != character.Root)
            		q = character.Selection.Limit.Clamp(q);

            	ref var pose = ref trajectory.GetPose(frame).Rotations[character.Selection.Index];
            	pose = q;
        	}
		}

		public override void OnMouseUp(MouseEventArgs e)
		{
            if (!isRotating) {
                return;
            }

			// Resetting to identity and null here means a later move without a new press does
			// nothing, because isRotating is also cleared.
			initialLocalRotation = Quaternion.Identity;
			initialLocalRotations = null;
			rotationDelta = Quaternion.Identity;

			animationEditor.Capture = false;
			point = Vector2.Zero;
			toolVisualizer.ApplyColors ();
			animationEditor.Invalidate ();

			isRotating = false;

			// Closes the drag that OnMouseDown opened on a BoneRotationDragger.
			if (pressedHandle is BoneRotationDragger) {
				((BoneRotationDragger)pressedHandle).EndDrag ();
			}
			pressedHandle = null;
		}

	}
}
