/*
 * Gives the editor view orbit, pan and dolly camera control, hooking the control's mouse events
 * directly in its constructor, so it works whichever editing tool is checked. It keeps a cloned
 * camera as a fixed base, committed rotation and translation, and in-progress deltas for the
 * current drag; UpdateCamera combines all of them into scene.View. Right drag sets the rotation
 * delta, middle drag the translation delta, and mouse up folds both into the committed values. The
 * wheel moves along the viewing direction, and a left click on the thumbnails toggles their fixed
 * tile size.
 */
using System;
using telriNor.SceneGraph;
using telriNor.XnaIntegration;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using telriNor.Optics;
using Camera = telriNor.Optics.Camera;

namespace telriNor.AnimationEditor
{
    public class OrbitTool
    {
        AnimationEditor ae;
        CharacterModel scene;
        Camera virtualCamera;
        Quaternion rotation = Quaternion.Identity;
        Quaternion rotationDelta = Quaternion.Identity;
        Vector3 translation = Vector3.Zero;
        Vector3 translationDelta = Vector3.Zero;
        Vector2 point = Vector2.Zero;
        Matrix view = Matrix.Identity;
        Matrix projection = Matrix.Identity;
        /// <summary>
        /// Distance from the camera position to the point it orbits; Reset recomputes it from the
        /// default camera.
        /// </summary>
        float targetDistance = 3.5f;
        /// <summary>
        /// Screen-space depth of the orbit centre, used by panning so a drag is converted to world
        /// units at that depth.
        /// </summary>
        float targetDepthInScreenSpace = 0.5f;

        public OrbitTool(AnimationEditor ae, CharacterModel scene)
        {
            this.ae = ae;
            this.scene = scene;
            ae.MouseDown += new MouseEventHandler(ae_MouseDown);
            ae.MouseUp += new MouseEventHandler(ae_MouseUp);
            ae.MouseMove += new MouseEventHandler(ae_MouseMove);
            ae.MouseWheel += new MouseEventHandler(ae_MouseWheel);
            ae.MouseEnter += new EventHandler(ae_MouseEnter);
            // Reset must run first, because UpdateCamera reads virtualCamera and targetDistance,
            // which Reset sets.
            Reset();
            UpdateCamera();
        }

        void ae_MouseEnter(object sender, EventArgs e)
        {
            // Hovering the view takes keyboard focus, which WinForms needs to route wheel events
            // here, except while a hint popup is showing.
            if (cytaRia.Hint.HintPopup.Current != null)
                return;
            ae.Focus();
        }

        public void Reset()
        {
            // Navigation works on this clone, so the scene's DefaultCamera is left as it is.
            this.virtualCamera = scene.DefaultCamera.Clone();
            this.targetDistance = (virtualCamera.Position - virtualCamera.Target).Length();
            scene.View = virtualCamera.View;
            scene.Projection = virtualCamera.Projection;
            // Projects the point targetDistance along the camera direction and keeps only its
            // depth.
            this.targetDepthInScreenSpace = scene.DefaultViewport.
                Project(virtualCamera.Position + targetDistance * virtualCamera.Direction, virtualCamera.Projection, virtualCamera.View, Matrix.Identity).Z;
            this.view = scene.View;
            this.projection = scene.Projection;
            this.rotation = Quaternion.Identity;
            this.rotationDelta = Quaternion.Identity;
            this.translation = Vector3.Zero;
            this.translationDelta = Vector3.Zero;
            ae.Invalidate();
        }

        public void Adjust(Matrix transform)
        {
            view = scene.View;

            Quaternion q;
            Vector3 v1, v2;
            // Only the rotation part sets the orientation, its inverse being prepended to the
            // committed rotation, while the committed translation is transformed by the whole
            // matrix; the view snapshot is refreshed but UpdateCamera is not called here.
            transform.Decompose(out v1, out q, out v2);
            q.Normalize();
            rotation = Quaternion.Inverse(q) * rotation;
            translation = Vector3.Transform(translation, transform);
        }

        void ae_MouseDown(object sender, MouseEventArgs e)
        {
            ae.Focus();

            if (e.Button == MouseButtons.Left)
            {
                if (scene.Thumbnails.HitTest(scene, new Vector2(e.X, e.Y)))
                {
                    scene.Thumbnails.useFixedTileSize = !scene.Thumbnails.useFixedTileSize;
                    ae.Invalidate();
                }
            }
            else if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle)
            {
                // The press point and the view and projection snapshots below stay fixed for the
                // whole drag, so deltas are computed against the camera as it was at the press,
                // not as it changes during the drag.
                point = ae.ToBackBufferCoords(e.Location);
                ae.Capture = true;
                if (e.Button == MouseButtons.Middle)
                    ae.Cursor = Cursors.SizeAll;
                else if (e.Button == MouseButtons.Right)
                    ae.Cursor = Cursors.NoMove2D;
                rotationDelta = Quaternion.Identity;
                translationDelta = Vector3.Zero;
                view = scene.View;
                projection = scene.Projection;
                UpdateCamera();
            }
        }
        void ae_MouseUp(object sender, MouseEventArgs e)
        {
            ae.Cursor = Cursors.Default;
            ae.Capture = false;
            // Multiplied in the same order UpdateCamera uses (rotation * rotationDelta), so
            // folding the delta in leaves the view unchanged; normalising keeps repeated products
            // from drifting in length. This runs on any button's release.
            rotation *= rotationDelta;
            rotation.Normalize();
            rotationDelta = Quaternion.Identity;
            translation += translationDelta;
            translationDelta = Vector3.Zero;
            point = Vector2.Zero;
            view = scene.View;
            projection = scene.Projection;
            UpdateCamera();
        }
        void ae_MouseMove(object sender, MouseEventArgs e)
        {
            // Tools also capture the mouse on left drags; then neither branch matches and
            // UpdateCamera runs with the deltas unchanged.
            if (ae.Capture)
            {
                Vector2 newPoint = ae.ToBackBufferCoords(e.Location);

                if (e.Button == MouseButtons.Right)
                {
                    rotationDelta = ToRotationDelta(newPoint);
                }
                else if (e.Button == MouseButtons.Middle)
                {
                    translationDelta = ToTranslationDelta(newPoint);
                }

                UpdateCamera();
            }
        }

        private Vector3 ToTranslationDelta(Vector2 newPoint)
        {
            // The offset is press minus current, so dragging 10 pixels right unprojects a point 10
            // pixels left of the press; the camera moves opposite to the cursor and the scene
            // appears to follow it.
            Vector2 screenDelta = point - newPoint;

            Vector3 initialDepthInScreenSpace = new Vector3(point.X, point.Y, targetDepthInScreenSpace);
            Vector3 newPosInScreenSpace = initialDepthInScreenSpace + new Vector3(screenDelta.X, screenDelta.Y, 0);
            Vector3 initialPosInWorldSpace = scene.DefaultViewport.Unproject(initialDepthInScreenSpace, projection, view, Matrix.Identity);
            Vector3 newPosInWorldSpace = scene.DefaultViewport.Unproject(newPosInScreenSpace, projection, view, Matrix.Identity);
            Vector3 translationDelta = newPosInWorldSpace - initialPosInWorldSpace;
            
            return translationDelta;
        }
        private Quaternion ToRotationDelta(Vector2 newPoint)
        {
            Vector3 axis = GetRotationAxis(newPoint);
            // The axis length is taken as an angle in degrees: a length of 30 gives 30 degrees,
            // about 0.52 radians. The normalized axis is only used when f reaches
            // VectorMath.Epsilon.
            float f = axis.Length();
            float a = MathHelper.ToRadians(f);
            axis.Normalize();

            Quaternion rotationDelta;
            if (f < VectorMath.Epsilon)
                rotationDelta = Quaternion.Identity;
            else
                rotationDelta = Quaternion.CreateFromAxisAngle(axis, a);
            rotationDelta.Normalize();
            
            return rotationDelta;
        }
        private Vector3 GetRotationAxis(Vector2 newPoint)
        {
            // Both points are unprojected at screen depth 0, so P is the drag as a world vector on
            // the near plane.
            Vector3 initialDepthInScreenSpace = new Vector3(point.X, point.Y, 0);
            Vector3 newPosInScreenSpace = new Vector3(newPoint.X, newPoint.Y, 0);
            Vector3 initialPosInWorldSpace = scene.DefaultViewport.Unproject(initialDepthInScreenSpace, projection, view, Matrix.Identity);
            Vector3 newPosInWorldSpace = scene.DefaultViewport.Unproject(newPosInScreenSpace, projection, view, Matrix.Identity);
            Vector3 P = newPosInWorldSpace - initialPosInWorldSpace;

            // Width / 2 and Height / 2 are integer divisions; Q is the normalized world position
            // of the far-plane centre.
            Vector3 center = new Vector3(scene.DefaultViewport.Width / 2, scene.DefaultViewport.Height / 2, 1);
            Vector3 Q = scene.DefaultViewport.Unproject(center, projection, view, Matrix.Identity);
            Q.Normalize();
            // The cross product is perpendicular to both P and Q, and its length grows with the
            // drag length; the factor 2000 sets how many degrees ToRotationDelta turns per unit of
            // that length.
            Vector3 N = 2000 * Vector3.Cross(P, Q);
            return N;
        }

        void ae_MouseWheel(object sender, MouseEventArgs e)
        {
            // Only pointers strictly inside the client area count; a pointer at X 0 or Y 0 is
            // ignored.
            if (e.X > 0 && e.Y > 0 && e.X < ae.Width && e.Y < ae.Height)
            {
                // A typical wheel notch reports Delta 120, giving a step of 0.24 world units; a
                // negative Delta reverses the direction.
                float downEStep = 0.002f * e.Delta;
                
                // Outside a drag rotationDelta is identity, so zStep is the current viewing
                // direction; subtracting it moves the eye and the orbit centre back together for a
                // positive Delta.
                Quaternion q1 = Quaternion.Inverse(rotationDelta * rotation);
                q1.Normalize();
                Matrix m = Matrix.CreateFromQuaternion(q1);

                Vector3 zStep = Vector3.Transform(virtualCamera.Direction, m);
                zStep.Normalize();

                translation -= zStep * downEStep;

                UpdateCamera();
            }
        }

        void UpdateCamera()
        {
            // The inverse of the total rotation turns the base offset Direction * targetDistance
            // around the orbit centre.
            Quaternion q1 = Quaternion.Inverse(rotation * rotationDelta);
           
            q1.Normalize();
            Matrix m = Matrix.CreateFromQuaternion(q1);

            Vector3 positionToCenterDeltaByTranslation = virtualCamera.Position + translation + translationDelta;

            Vector3 centerToTargetDelta;
            centerToTargetDelta = virtualCamera.Direction * targetDistance;

            // center is the base camera's look-at point shifted by the pans, and target is the
            // eye, stepped back from center along the rotated offset. With identity rotation and
            // zero translation, the eye is the virtual camera's Position and center is Position +
            // Direction * targetDistance.
            Vector3 center = positionToCenterDeltaByTranslation + centerToTargetDelta;
            centerToTargetDelta = Vector3.Transform(centerToTargetDelta, m);
            Vector3 target = center - centerToTargetDelta;

            // CreateLookAt takes the eye first, so target is the camera position and center the
            // look-at point, with Vector3.Up as world up.
            Matrix v = Matrix.CreateLookAt(target, center, Vector3.Up);

            float tooClose = VectorMath.Epsilon;
            // scene.View and the repaint are skipped when the computed eye lies within
            // VectorMath.Epsilon of the virtual camera's position.
            if ((target - virtualCamera.Position).Length() > tooClose)
            {
                scene.View = v;
                ae.Invalidate();
            }
        }
    }
}
