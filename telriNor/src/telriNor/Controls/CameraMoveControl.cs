/*
 * Pans the scene camera while the label is dragged with the left button. Button down records the
 * pointer, camera position and camera target, captures the mouse and greys the background. Each
 * move recomputes the offset from that snapshot, not from the previous move. Button up restores
 * the background and releases capture. Scene must be set before the first click.
 */
namespace telriNor.Controls {
    public class CameraMoveControl : System.Windows.Controls.Label {
        public CharacterModel Scene;
        private System.Windows.Media.Brush bg;
        private System.Windows.Point point;
        private Microsoft.Xna.Framework.Vector3 initialCameraTarget;
        private Microsoft.Xna.Framework.Vector3 initialCameraPosition;

        public CameraMoveControl() {
            this.MouseLeftButtonDown += CameraMoveControl_MouseLeftButtonDown;
            this.MouseLeftButtonUp += CameraMoveControl_MouseLeftButtonUp;
            this.MouseMove += CameraMoveControl_MouseMove;
        }

        private void CameraMoveControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.point = System.Windows.Input.Mouse.GetPosition(this);
            this.initialCameraTarget = this.Scene.DefaultCamera.Target;
            this.initialCameraPosition = this.Scene.DefaultCamera.Position;
            this.CaptureMouse();
            this.bg = this.Background;
            this.Background = System.Windows.Media.Brushes.LightGray;
        }

        private void CameraMoveControl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.Background = this.bg;
            this.ReleaseMouseCapture();
        }

        private void CameraMoveControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            if (this.IsMouseCaptured) {
                Microsoft.Xna.Framework.Vector3 front = this.initialCameraTarget - this.initialCameraPosition;
                // Sideways axis taken from the viewing direction crossed with world up; if the
                // camera looks straight up or down, the cross product is zero and normalizing
                // gives non-numeric components.
                Microsoft.Xna.Framework.Vector3 right = -Microsoft.Xna.Framework.Vector3.Cross(front, Microsoft.Xna.Framework.Vector3.Up);
                right.Normalize();
                System.Windows.Vector delta = e.GetPosition(this) - this.point;
                Microsoft.Xna.Framework.Vector3 cameraMovement = new Microsoft.Xna.Framework.Vector3(0, 0, 0);
                // Each pixel of drag moves the camera 0.01 units: vertical drag moves it along
                // world Y, and horizontal drag moves it along the sideways axis. For example, 100
                // pixels right gives 1 unit.
                cameraMovement.Y = 0.01F * (float)delta.Y;
                cameraMovement += right * 0.01F * (float)delta.X;
                // Position and target shift by the same vector, so the viewing direction stays the
                // same.
                this.Scene.DefaultCamera.Position = this.initialCameraPosition + cameraMovement;
                this.Scene.DefaultCamera.Target = this.initialCameraTarget + cameraMovement;
                // The camera is changed first, then the scene is notified, then its View is copied
                // from the camera and only then is it repainted.
                this.Scene.OnCameraChanged();
                this.Scene.View = this.Scene.DefaultCamera.View;
                this.Scene.RepaintAndPresent();
            }
        }
    }
}
