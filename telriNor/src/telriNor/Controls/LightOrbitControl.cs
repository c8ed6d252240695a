namespace telriNor.Controls {
    /// <summary>
    /// Dragging sideways turns the scene light around the vertical axis through the camera target,
    /// 0.1 degree per pixel; dragging down lowers it 0.01 unit per pixel. Each move starts again from
    /// the light position taken at the press.
    /// </summary>
    public class LightOrbitControl : System.Windows.Controls.Label {
        public CharacterModel Scene;
        private System.Windows.Point point;
        private Microsoft.Xna.Framework.Vector3 initialLightPosition;

        public LightOrbitControl() {
            this.MouseLeftButtonDown += delegate {
                this.point = System.Windows.Input.Mouse.GetPosition(this);
                this.initialLightPosition = this.Scene.Light.Position;
                this.CaptureMouse();
            };
            this.MouseLeftButtonUp += delegate { this.ReleaseMouseCapture(); };
            this.MouseMove += delegate(object sender, System.Windows.Input.MouseEventArgs e) {
                if (this.IsMouseCaptured) {
                    System.Windows.Vector delta = e.GetPosition(this) - this.point;
                    Microsoft.Xna.Framework.Vector3 target = this.Scene.DefaultCamera.Target;
                    Microsoft.Xna.Framework.Matrix m = Microsoft.Xna.Framework.Matrix.CreateRotationY(Microsoft.Xna.Framework.MathHelper.ToRadians(0.1F * (float)delta.X));
                    Microsoft.Xna.Framework.Vector3 r = Microsoft.Xna.Framework.Vector3.Transform(this.initialLightPosition - target, m);
                    r.Y -= 0.01F * (float)delta.Y;
                    this.Scene.Light.Position = target + r;
                    this.Scene.RepaintAndPresent();
                }
            };
        }
    }
}
