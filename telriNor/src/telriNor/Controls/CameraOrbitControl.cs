/*
 * Orbits the scene camera around its target while the label is dragged with the left button. The
 * target, start position and pointer are recorded on button down, with the mouse captured and the
 * background greyed. Each move rebuilds the position from that snapshot, and button up restores
 * the background and releases capture. Scene must be set before use.
 */
namespace telriNor.Controls {
    public class CameraOrbitControl : System.Windows.Controls.Label {
        public CharacterModel Scene;
        private System.Windows.Media.Brush bg;
        private System.Windows.Point point;
        private Microsoft.Xna.Framework.Vector3 target;
        private Microsoft.Xna.Framework.Vector3 initialCameraPosition;

        public CameraOrbitControl() {
            this.MouseLeftButtonDown += CameraOrbitControl_MouseLeftButtonDown;
            this.MouseLeftButtonUp += CameraOrbitControl_MouseLeftButtonUp;
            this.MouseMove += CameraOrbitControl_MouseMove;
        }

        private void CameraOrbitControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.point = System.Windows.Input.Mouse.GetPosition(this);
            this.target = this.Scene.DefaultCamera.Target;
            this.initialCameraPosition = this.Scene.DefaultCamera.Position;
            this.CaptureMouse();
            this.bg = this.Background;
            this.Background = System.Windows.Media.Brushes.LightGray;
        }

        private void CameraOrbitControl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.Background = this.bg;
            this.ReleaseMouseCapture();
        }

        private void CameraOrbitControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            if (this.IsMouseCaptured) {
                System.Windows.Vector delta = e.GetPosition(this) - this.point;
                // Horizontal drag turns 0.1 degree per pixel, so 900 pixels gives a quarter turn
                // about world Y. Vertical drag changes height by 0.01 per pixel.
                float x = 0.1F * (float)delta.X;
                float y = 0.01F * (float)delta.Y;
                Microsoft.Xna.Framework.Matrix m = Microsoft.Xna.Framework.Matrix.CreateRotationY(Microsoft.Xna.Framework.MathHelper.ToRadians(x));
                Microsoft.Xna.Framework.Vector3 r = Microsoft.Xna.Framework.Vector3.Transform(this.target - this.initialCameraPosition, m);
                // Adding to the offset's Y lowers the camera, because the position is taken as
                // target minus offset; dragging down 100 pixels lowers it 1 unit.
                r.Y += y;
                this.Scene.DefaultCamera.Position = this.target - r;
                // The target is written back unchanged so the camera keeps looking at the orbit
                // centre.
                this.Scene.DefaultCamera.Target = this.target;
                this.Scene.OnCameraChanged();
                this.Scene.View = this.Scene.DefaultCamera.View;
                this.Scene.RepaintAndPresent();
            }
        }
    }
}
