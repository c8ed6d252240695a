/*
 * Zooms the scene camera along its line to the target while the label is dragged with the left
 * button. The target, start position and pointer are recorded on button down, with the mouse
 * captured and the background greyed. Each move rescales the starting offset from the target, and
 * button up restores the background and releases capture. Scene must be set before use.
 */
namespace telriNor.Controls {
    public class CameraZoomControl : System.Windows.Controls.Label {
        public CharacterModel Scene;
        private System.Windows.Media.Brush bg;
        private System.Windows.Point point;
        private Microsoft.Xna.Framework.Vector3 target;
        private Microsoft.Xna.Framework.Vector3 initialCameraPosition;

        public CameraZoomControl() {
            this.MouseLeftButtonDown += CameraZoomControl_MouseLeftButtonDown;
            this.MouseLeftButtonUp += CameraZoomControl_MouseLeftButtonUp;
            this.MouseMove += CameraZoomControl_MouseMove;
        }

        private void CameraZoomControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.point = System.Windows.Input.Mouse.GetPosition(this);
            this.target = this.Scene.DefaultCamera.Target;
            this.initialCameraPosition = this.Scene.DefaultCamera.Position;
            this.CaptureMouse();
            this.bg = this.Background;
            this.Background = System.Windows.Media.Brushes.LightGray;
        }

        private void CameraZoomControl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.Background = this.bg;
            this.ReleaseMouseCapture();
        }

        private void CameraZoomControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            if (this.IsMouseCaptured) {
                System.Windows.Vector delta = e.GetPosition(this) - this.point;
                // The scale factor is 1 + 0.002 per pixel of vertical drag: 100 pixels down gives
                // 1.2, so the camera sits 20% farther away. At 500 pixels up the factor is 0 and
                // the camera reaches the target; beyond that it moves to the other side.
                float f = 0.002F * (float)delta.Y;
                Microsoft.Xna.Framework.Vector3 r = this.target - this.initialCameraPosition;
                r *= 1 + f;
                this.Scene.DefaultCamera.Position = this.target - r;
                this.Scene.DefaultCamera.Target = this.target;
                this.Scene.OnCameraChanged();
                this.Scene.View = this.Scene.DefaultCamera.View;
                this.Scene.RepaintAndPresent();
            }
        }
    }
}
