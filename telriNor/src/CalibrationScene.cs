/*
 * Holds a set of calibration photos, each with its own pose, and lets the user drag a calibration
 * pattern over the current photo. Images, DetectedPoints and the two pose lists are indexed
 * together. Drag gestures build a pending rotation or translation, which GetImageTransform layers
 * over the current image's stored pose until ApplyPendingTransform folds it in. Draw shows the
 * bare pattern until an image exists. After that it shows the refiner's output for the current
 * image with the pattern points and, unless previewing, a thumbnail row. StartTask and FinishTask
 * drive a CalibrationViewModel, whose progress toggles the spinner.
 */
using CalibrationPattern = telriNor.Calibration.CalibrationPattern;
using MathHelper = Microsoft.Xna.Framework.MathHelper;
using telriNor.SceneGraph;

public sealed class CalibrationScene : Scene {
    /// <summary>
    /// Rotation from the drag in progress. It applies only to the image at CurrentIndex and is
    /// reset to identity by ApplyPendingTransform.
    /// </summary>
    private Microsoft.Xna.Framework.Quaternion pendingRotation = Microsoft.Xna.Framework.Quaternion.Identity;
    private Microsoft.Xna.Framework.Vector3 pendingTranslation = Microsoft.Xna.Framework.Vector3.Zero;
    /// <summary>
    /// Images[i] pairs with DetectedPoints[i], Positions[i] and Rotations[i]. The pose lists
    /// already hold one entry before any image is loaded.
    /// </summary>
    public System.Collections.Generic.List<Microsoft.Xna.Framework.Graphics.Texture2D> Images = new System.Collections.Generic.List<Microsoft.Xna.Framework.Graphics.Texture2D>();
    public System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3> Positions = new System.Collections.Generic.List<Microsoft.Xna.Framework.Vector3>();
    public System.Collections.Generic.List<Microsoft.Xna.Framework.Quaternion> Rotations = new System.Collections.Generic.List<Microsoft.Xna.Framework.Quaternion>();
    public System.Collections.Generic.List<Microsoft.Xna.Framework.Vector2[]> DetectedPoints = new System.Collections.Generic.List<Microsoft.Xna.Framework.Vector2[]>();
    private CalibrationPattern pattern;
    public CalibrationRefiner Rectifier;
    public DebugTextOverlay Overlay;
    /// <summary>
    /// Index of the image being edited and displayed; AddImage moves it to the newest image.
    /// </summary>
    public int CurrentIndex;
    private bool previewing;
    private CalibrationViewModel calibrationTask;
    private SpinnerOverlay spinner;

    public CalibrationScene(System.IServiceProvider services) {
        Init(services);
        Overlay = new DebugTextOverlay();
        Overlay.Initialize(this);
        Overlay.Tint = Microsoft.Xna.Framework.Graphics.Color.Blue;

        spinner = new SpinnerOverlay();
        spinner.SetEnabled(false);
        spinner.Initialize(this);

        LoadContent();

        // The first pose entry is created here so the pattern can be drawn with no images loaded;
        // the first AddImage reuses it instead of adding one.
        Positions.Add(Microsoft.Xna.Framework.Vector3.Zero);
        Rotations.Add(Microsoft.Xna.Framework.Quaternion.Identity);

        pattern = new CalibrationPattern(this);

        DefaultCamera.Position = new Microsoft.Xna.Framework.Vector3(0, 0, 2);
        DefaultCamera.Target = Positions[0];
        DefaultCamera.FieldOfView = 75;
        DefaultCamera.ResolutionWidth = GraphicsDevice.Viewport.Width;
        DefaultCamera.ResolutionHeight = GraphicsDevice.Viewport.Height;

        // AddImage copies the projection again after changing camera parameters, while View is
        // assigned only here.
        Projection = DefaultCamera.Projection;
        View = DefaultCamera.View;
    }

    public bool IsPreviewing() {
        return previewing;
    }

    /// <summary>
    /// Repaints at once so a preview toggle shows without waiting for the next draw.
    /// </summary>
    public void SetPreviewing(bool value) {
        previewing = value;
        RepaintAndPresent();
    }

    public CalibrationViewModel GetActiveTask() {
        return calibrationTask;
    }

    public void AddImage(string path) {
        Microsoft.Xna.Framework.Graphics.Texture2D texture =
            Microsoft.Xna.Framework.Graphics.Texture2D.FromFile(
                GraphicsDevice,
                path);

        // The first image fixes the camera resolution and creates the refiner, and every later
        // image must match that size.
        if (Images.Count == 0) {
            DefaultCamera.ResolutionWidth = texture.Width;
            DefaultCamera.ResolutionHeight = texture.Height;
            // Let's resize the xna render target to match the image size.
            int targetWidth = texture.Width;
            int targetHeight = texture.Height;
            int maxWidth = 4096;

            // Only the width is capped, and the height follows the camera aspect ratio. With an
            // aspect ratio of 1.5, a 6000-pixel-wide image gets a 4096 by 2731 target (4096 / 1.5
            // = 2730.67, rounded).
            if (targetWidth > maxWidth) {
                int clampedWidth = maxWidth;
                int clampedHeight =
                    (int)System.Math.Round((double)(clampedWidth /
                        DefaultCamera.AspectRatio));

                targetWidth = clampedWidth;
                targetHeight = clampedHeight;
            }
            Rectifier = new CalibrationRefiner(this, targetWidth, targetHeight);
            GraphicsDevice.DepthStencilBuffer = DepthStencilBuffer;
        } else {
            // A size mismatch throws before anything is appended, so all the lists keep matching
            // lengths.
            if (texture.Width != DefaultCamera.ResolutionWidth) {
                throw new System.ArgumentException(
                    StringLookup.LoadString(-1634217766) +
                        DefaultCamera.ResolutionWidth);
            } else if (texture.Height != DefaultCamera.ResolutionHeight) {
                throw new System.ArgumentException(
                    StringLookup.LoadString(-1634217212) +
                        DefaultCamera.ResolutionHeight);
            }

            // Add default new transfomation for a new frame.
            Positions.Add(Microsoft.Xna.Framework.Vector3.Zero);
            Rotations.Add(Microsoft.Xna.Framework.Quaternion.Identity);
        }

        // Principal point, skew and both distortion terms are zeroed on every added image,
        // discarding earlier values, and the projection is refreshed to match.
        DefaultCamera.PrincipalPoint = Microsoft.Xna.Framework.Vector2.Zero;
        DefaultCamera.K1 = 0f;
        DefaultCamera.K2 = 0f;
        DefaultCamera.Skew = 0f;
        Projection = DefaultCamera.Projection;

        // Set before the add, so it equals the new image's index.
        CurrentIndex = Images.Count;
        Images.Add(texture);
        Rectifier.SetSecondaryTexture(Images[CurrentIndex]);

        // One slot per unique pattern vertex; the array starts with default values.
        DetectedPoints.Add(
            new Microsoft.Xna.Framework.Vector2[
                CalibrationPattern.UniqueVertexes.Length]);
    }

    public override void Draw() {
        if (Images.Count > 0) {
            Rectifier.PatternIndex = CurrentIndex;
            Rectifier.SetSecondaryTexture(Images[CurrentIndex]);
            // The depth buffer is detached while the refiner renders and reattached before drawing
            // to the back buffer.
            GraphicsDevice.DepthStencilBuffer = null;
            Microsoft.Xna.Framework.Graphics.Texture2D frame = Rectifier.BuildFinalTexture();
            // Preview mode shows the refiner's secondary texture instead of the built frame.
            if (IsPreviewing()) {
                frame = Rectifier.GetSecondaryTexture();
            }

            Overlay.DisplayValue = Rectifier.ComputeError();

            GraphicsDevice.DepthStencilBuffer = DepthStencilBuffer;
            GraphicsDevice.SetRenderTarget(0, null);

            SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteBlendMode.None);

            Microsoft.Xna.Framework.Rectangle source =
                new Microsoft.Xna.Framework.Rectangle(0, 0,
                    frame.Width, frame.Height);

            // The frame is stretched over the whole viewport, so its aspect ratio is not kept when
            // the two differ.
            Microsoft.Xna.Framework.Rectangle destination =
                new Microsoft.Xna.Framework.Rectangle(
                    GraphicsDevice.Viewport.Bounds.X,
                    GraphicsDevice.Viewport.Bounds.Y,
                    GraphicsDevice.Viewport.Bounds.Width,
                    GraphicsDevice.Viewport.Bounds.Height);

            SpriteBatch.Draw(
                frame,
                destination,
                source,
                Microsoft.Xna.Framework.Graphics.Color.White
            );

            SpriteBatch.End();

            DrawPatternPoints();

            // Thumbnails are rebuilt through the refiner for every image on each draw, and are
            // skipped entirely while previewing.
            for (int i = 0; i < Images.Count; i++) {
                if (!IsPreviewing()) {
                    Rectifier.PatternIndex = i;
                    Rectifier.SetSecondaryTexture(Images[i]);
                    GraphicsDevice.DepthStencilBuffer = null;
                    Microsoft.Xna.Framework.Graphics.Texture2D thumbnail = Rectifier.BuildFinalTexture();

                    Overlay.DisplayValue = Rectifier.ComputeError();

                    GraphicsDevice.DepthStencilBuffer = DepthStencilBuffer;
                    GraphicsDevice.SetRenderTarget(0, null);

                    SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteBlendMode.None);

                    Microsoft.Xna.Framework.Rectangle thumbnailSource =
                        new Microsoft.Xna.Framework.Rectangle(0, 0,
                            thumbnail.Width, thumbnail.Height);

                    // Each thumbnail is a ninth of the viewport in each direction, laid out
                    // leftward from the top-right corner. With a 900-pixel-wide viewport, image 0
                    // sits at x 800 and image 1 at x 700.
                    Microsoft.Xna.Framework.Rectangle thumbnailBounds =
                        new Microsoft.Xna.Framework.Rectangle(0, 0,
                            GraphicsDevice.Viewport.Width / 9,
                            GraphicsDevice.Viewport.Height / 9);

                    thumbnailBounds.X = GraphicsDevice.Viewport.Width - thumbnailBounds.Width * (i + 1);

                    SpriteBatch.Draw(
                        thumbnail,
                        thumbnailBounds,
                        thumbnailSource,
                        Microsoft.Xna.Framework.Graphics.Color.White
                    );

                    SpriteBatch.End();
                }
            }

            // The debug text appears only with a debugger attached.
            if (System.Diagnostics.Debugger.IsAttached) {
                Overlay.Draw(this);
            }
        } else {
            DrawPattern();
        }

        // The spinner shows while a task exists that has not completed.
        if (calibrationTask != null && !calibrationTask.Completed) {
            spinner.SetEnabled(true);
        } else {
            spinner.SetEnabled(false);
        }

        spinner.Draw(this);
        Present();
    }

    /// <summary>
    /// Reached only before any image exists. It draws a white background and the pattern posed by
    /// the current transform, including any pending drag.
    /// </summary>
    private void DrawPattern() {
        GraphicsDevice.RenderState.MultiSampleAntiAlias = true;
        GraphicsDevice.SetRenderTarget(0, null);
        GraphicsDevice.DepthStencilBuffer = DepthStencilBuffer;
        GraphicsDevice.Clear(Microsoft.Xna.Framework.Graphics.Color.White);

        Microsoft.Xna.Framework.Matrix transform = GetImageTransform(CurrentIndex);

        pattern.Draw(
            transform,
            View,
            Projection,
            DefaultCamera.K1,
            DefaultCamera.K2);
    }

    /// <summary>
    /// Draws the pattern points over the frame without clearing, using the same transform and
    /// distortion terms as DrawPattern.
    /// </summary>
    private void DrawPatternPoints() {
        GraphicsDevice.RenderState.MultiSampleAntiAlias = true;
        GraphicsDevice.SetRenderTarget(0, null);
        GraphicsDevice.DepthStencilBuffer = DepthStencilBuffer;

        Microsoft.Xna.Framework.Matrix transform = GetImageTransform(CurrentIndex);

        pattern.DrawPoints(transform, View, Projection,
            DefaultCamera.K1, DefaultCamera.K2);
    }

    /// <summary>
    /// For the current index, the pending rotation is multiplied in front of the stored one and the
    /// pending translation is added. The matrix rotates first, then translates.
    /// </summary>
    public Microsoft.Xna.Framework.Matrix GetImageTransform(int index) {
        Microsoft.Xna.Framework.Quaternion rotation = Rotations[index];
        Microsoft.Xna.Framework.Vector3 position = Positions[index];
        if (index == CurrentIndex) {
            rotation = pendingRotation * rotation;
            position += pendingTranslation;
        }

        return
            Microsoft.Xna.Framework.Matrix.CreateFromQuaternion(rotation) *
            Microsoft.Xna.Framework.Matrix.CreateTranslation(position);
    }

    /// <summary>
    /// Replaces the pending rotation rather than adding to it.
    /// </summary>
    public void RotateAroundAxis(Microsoft.Xna.Framework.Vector2 delta) {
        // Camera goes right so the image axe goes left.
        Microsoft.Xna.Framework.Vector3 drag =
            new Microsoft.Xna.Framework.Vector3(-delta.X, delta.Y, 0);

        // Camera's looking down z in camera space.
        Microsoft.Xna.Framework.Vector3 viewAxis =
            new Microsoft.Xna.Framework.Vector3(0, 0, 1);

        // Crossing (-dx, dy, 0) with (0, 0, 1) gives (dy, dx, 0), an axis in the image plane. A
        // delta of (30, 40) gives axis (40, 30, 0), length 50, and a 5-degree turn.
        Microsoft.Xna.Framework.Vector3 axis =
            Microsoft.Xna.Framework.Vector3.Cross(drag, viewAxis);

        float angle = 0.1f * axis.Length();
        axis.Normalize();
        // Below this angle the axis is not used, which covers the zero-length axis a zero drag
        // produces.
        if (angle < 0.0001) {
            pendingRotation = Microsoft.Xna.Framework.Quaternion.Identity;
        } else {
            pendingRotation =
                Microsoft.Xna.Framework.Quaternion.CreateFromAxisAngle(
                    axis, MathHelper.ToRadians(angle));
        }

        pendingRotation.Normalize();
        Refresh();
    }

    /// <summary>
    /// Rolls the image about the view direction by 0.1 degree per unit of vertical drag, replacing
    /// the pending rotation.
    /// </summary>
    public void TiltBy(Microsoft.Xna.Framework.Vector2 delta) {
        float angle = (0.1f) * delta.Y;
        Microsoft.Xna.Framework.Vector3 axis = Microsoft.Xna.Framework.Vector3.Forward;
        // A negative angle is made positive by flipping the axis, so a delta.Y of -20 becomes 2
        // degrees about the backward axis.
        if (angle < 0) {
            angle = -angle;
            axis = -axis;
        }

        if (angle < 0.00001) {
            pendingRotation = Microsoft.Xna.Framework.Quaternion.Identity;
        } else {
            pendingRotation = Microsoft.Xna.Framework.Quaternion.CreateFromAxisAngle(axis, MathHelper.ToRadians(angle));
        }
        pendingRotation.Normalize();
        Refresh();
    }

    /// <summary>
    /// Moves the stored position by delta in the space Project maps to, keeping its projected
    /// depth. The difference from the stored position replaces the pending translation.
    /// </summary>
    public void PanOffset(Microsoft.Xna.Framework.Vector2 delta) {
        Microsoft.Xna.Framework.Vector3 offset = new Microsoft.Xna.Framework.Vector3(delta.X, delta.Y, 0);
        Microsoft.Xna.Framework.Vector3 projected = Project(Positions[CurrentIndex]);
        Microsoft.Xna.Framework.Vector3 moved = projected + offset;
        Microsoft.Xna.Framework.Vector3 target = Unproject(moved);
        pendingTranslation = target - Positions[CurrentIndex];
        Refresh();
    }

    public void Dolly(float amount) {
        // Unlike the other gestures, this changes the stored position at once. The step scales
        // with the camera-to-image z distance: with the camera at z 2 and the image at 0, an
        // amount of 100 moves the image by -0.06 in z.
        float distance = (DefaultCamera.Position - Positions[CurrentIndex]).Z;

        Positions[CurrentIndex] = Positions[CurrentIndex] + (new Microsoft.Xna.Framework.Vector3(0, 0, -amount * distance * 0.0003f));
        Refresh();
    }

    private void Refresh() {
        RepaintAndPresent();
    }

    /// <summary>
    /// Must run before CurrentIndex changes, because GetImageTransform applies the pending values
    /// to whichever index is current.
    /// </summary>
    public void ApplyPendingTransform() {
        Rotations[CurrentIndex] = pendingRotation * Rotations[CurrentIndex];
        pendingRotation = Microsoft.Xna.Framework.Quaternion.Identity;

        Positions[CurrentIndex] = Positions[CurrentIndex] + pendingTranslation;
        pendingTranslation = Microsoft.Xna.Framework.Vector3.Zero;
    }

    public void StartTask() {
        // A new task starts only when none has run or the last one completed, so calls made during
        // a run do nothing.
        if (calibrationTask == null || calibrationTask.Completed) {
            calibrationTask = new CalibrationViewModel(this);
            calibrationTask.StartCalibration();
        }
    }

    public void FinishTask() {
        // Reprojection starts only once the task has completed; otherwise the call does nothing.
        if (calibrationTask != null && calibrationTask.Completed) {
            calibrationTask.StartReprojection();
        }
    }
}
