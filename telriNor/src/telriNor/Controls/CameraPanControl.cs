/*
 * Lets a left-button drag on this label turn Scene's default camera by changing its Altitude and
 * Azimuth. A press records the pointer position and both angles, captures the mouse and shows a
 * light-gray background. Each move while captured sets the angles from that record plus the whole
 * drag offset, notifies the scene, copies the camera view into it and repaints. Release restores
 * the saved background and ends capture. Scene must be set before the first press.
 */
namespace telriNor.Controls {
    public class CameraPanControl : System.Windows.Controls.Label {
        public CharacterModel Scene;
        private System.Windows.Media.Brush bg;
        private System.Windows.Point initialPosition;
        private float initialAltitude;
        private float initialAzimuth;

        public CameraPanControl() {
            this.MouseLeftButtonDown += CameraPanControl_MouseLeftButtonDown;
            this.MouseLeftButtonUp += CameraPanControl_MouseLeftButtonUp;
            this.MouseMove += CameraPanControl_MouseMove;
        }

        private void CameraPanControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.initialPosition = System.Windows.Input.Mouse.GetPosition(this);
            this.initialAltitude = this.Scene.DefaultCamera.Altitude;
            this.initialAzimuth = this.Scene.DefaultCamera.Azimuth;
            // Capture keeps move and release events arriving after the pointer leaves the label.
            this.CaptureMouse();
            this.bg = this.Background;
            this.Background = System.Windows.Media.Brushes.LightGray;
        }

        private void CameraPanControl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.Background = this.bg;
            this.ReleaseMouseCapture();
        }

        private void CameraPanControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            // Moves made without a press are ignored.
            if (this.IsMouseCaptured) {
                System.Windows.Point currentPosition = e.GetPosition(this);
                // Measured from the press point rather than from the previous move.
                System.Windows.Vector delta = currentPosition - this.initialPosition;
                // 0.1 per pixel on both angles. A 50 px drag down adds 5 to Altitude, and a 50 px
                // drag right subtracts 5 from Azimuth. Both angles start from the values taken at
                // the press, and nothing here limits their range.
                float scalingFactor = 0.1F;
                this.Scene.DefaultCamera.Altitude = this.initialAltitude + scalingFactor * (float)delta.Y;
                this.Scene.DefaultCamera.Azimuth = this.initialAzimuth - scalingFactor * (float)delta.X;
                this.Scene.OnCameraChanged();
                this.Scene.View = this.Scene.DefaultCamera.View;
                this.Scene.RepaintAndPresent();
            }
        }
    }
}
