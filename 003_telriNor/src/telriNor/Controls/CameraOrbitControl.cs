namespace telriNor.Controls {
    public class CameraOrbitControl : System.Windows.Controls.Label {
        public CharacterModel Scene;
        private System.Windows.Media.Brush bg;
        private System.Windows.Point point;
        private Microsoft.Xna.Framework.Vector3 target;
        private Microsoft.Xna.Framework.Vector3 initialCameraPosition;

        public CameraOrbitControl() {
            this.MouseLeftButtonDown += CameraPanControl_MouseLeftButtonDown;
            this.MouseLeftButtonUp += CameraPanControl_MouseLeftButtonUp;
            this.MouseMove += CameraPanControl_MouseMove;
        }

        private void CameraPanControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.point = System.Windows.Input.Mouse.GetPosition(this);
            this.target = this.Scene.DefaultCamera.Target;
            this.initialCameraPosition = this.Scene.DefaultCamera.Position;
            this.CaptureMouse();
            this.bg = this.Background;
            this.Background = System.Windows.Media.Brushes.LightGray;
        }

        private void CameraPanControl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.Background = this.bg;
            this.ReleaseMouseCapture();
        }

        /// <summary>
        /// Each move starts again from the offset captured at the press, so the drag does not
        /// accumulate.
        /// </summary>
        private void CameraPanControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            if (this.IsMouseCaptured) {
                System.Windows.Vector delta = e.GetPosition(this) - this.point;
                this.Scene.OrbitDefaultCamera(this.target, this.initialCameraPosition, (float)delta.X, (float)delta.Y);
                this.Scene.RepaintAndPresent();
            }
        }
    }
}
