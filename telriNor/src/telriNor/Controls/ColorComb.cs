/*
 * Builds a honeycomb of buttons on hexCanvas, links each button to its six neighbours, and colours
 * them outward from a white centre so that position on the comb picks a colour. Clicking any
 * button stores that button's colour as the selection and raises the colour-changed event to
 * registered handlers. Setting the selection in code raises no event. Building is done by
 * AddChildButtons, which must run before colours are filtered, because colouring walks the
 * neighbour links it creates.
 */
namespace telriNor.Controls {
    /// <summary>
    /// Interaction logic for ColorComb.xaml
    /// </summary>
    public sealed partial class ColorComb : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        public ColorComb() {
            InitializeComponent();
        }

        /// <summary>
        /// The selected colour; only ChildButton_Click changes it together with a notification.
        /// </summary>
        private System.Windows.Media.Color myColor;
        private System.EventHandler<ColorEventArgs> colorChanged;
        /// <summary>
        /// Centre of the comb: the start point for both building and colouring.
        /// </summary>
        private HoverButton root;

        public System.Windows.Media.Color GetSelectedColor() {
            return this.myColor;
        }

        public void SetSelectedColor(System.Windows.Media.Color value) {
            this.myColor = value;
        }

        /// <summary>
        /// Synchronized locks the instance for the call, so concurrent subscribe and unsubscribe
        /// calls on the read-modify-write delegate field do not lose a handler.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void AddColorChangedHandler(System.EventHandler<ColorEventArgs> value) {
            this.colorChanged += value;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void RemoveColorChangedHandler(System.EventHandler<ColorEventArgs> value) {
            this.colorChanged -= value;
        }

        private void AddChildButtons() {
            this.root = new HoverButton(this.FindResource("MaterialDesignRaisedLightButton") as System.Windows.Style);
            // The root's left and top are placed at the canvas centre; every other button is
            // positioned relative to it.
            System.Windows.Controls.Canvas.SetLeft(this.root, this.hexCanvas.Width / 2);
            System.Windows.Controls.Canvas.SetTop(this.root, this.hexCanvas.Height / 2);
            this.hexCanvas.Children.Add(this.root);
            this.root.Click += new System.Windows.RoutedEventHandler(this.ChildButton_Click);
            this.AddChildButtons(this.root, 1);
            this.FilterButtonColors();
        }

        /// <summary>
        /// Fills the six neighbour slots of parent, then recurses into each of them, stopping once
        /// depth passes 6. Slots already filled by the linking step are skipped, so shared
        /// neighbours are created only once.
        /// </summary>
        private void AddChildButtons(HoverButton parent, int depth) {
            if (depth > 6) {
                return;
            }
            for (int i = 0; i < 6; ++i) {
                if (parent.GetChildButtons()[i] == null) {
                    HoverButton button = new HoverButton(this.FindResource("MaterialDesignRaisedLightButton") as System.Windows.Style);
                    // New neighbours sit HoverInset away from the parent at 60-degree steps: slot
                    // 0 is to the right, and each following slot turns 60 degrees.
                    double x = System.Windows.Controls.Canvas.GetLeft(parent) + HoverButton.HoverInset *
                               System.Math.Cos(i * System.Math.PI / 3);
                    double y = System.Windows.Controls.Canvas.GetTop(parent) + HoverButton.HoverInset *
                               System.Math.Sin(i * System.Math.PI / 3);
                    System.Windows.Controls.Canvas.SetLeft(button, x);
                    System.Windows.Controls.Canvas.SetTop(button, y);
                    this.hexCanvas.Children.Add(button);
                    parent.GetChildButtons()[i] = button;
                    button.Click += new System.Windows.RoutedEventHandler(this.ChildButton_Click);
                }
            }
            for (int left = 0; left < 6; ++left) {
                HoverButton child = parent.GetChildButtons()[left];
                if (child != null) {
                    // Links each child back to its parent through the opposite slot, and to the
                    // two parent neighbours it borders. For slot 0 this gives child[3] = parent,
                    // child[2] = parent[1] and child[4] = parent[5]. Those slots then exist before
                    // the child is expanded.
                    int oppositeDirection = (left + 3) % 6;
                    child.GetChildButtons()[oppositeDirection] = parent;
                    int roundRight = (left + 1) % 6;
                    int right = (left + 2) % 6;
                    int roundLeft = (left + 5) % 6;
                    int straightLeft = (left + 4) % 6;
                    child.GetChildButtons()[right] = parent.GetChildButtons()[roundRight];
                    child.GetChildButtons()[straightLeft] = parent.GetChildButtons()[roundLeft];
                }
            }
            // Every slot is filled by now, so each recursion gets a real button; the depth limit
            // ends the walk even though links lead back to earlier buttons.
            for (int right = 0; right < 6; ++right) {
                this.AddChildButtons(parent.GetChildButtons()[right], depth + 1);
            }
        }

        private void FilterButtonColors() {
            // The root is opaque white (alpha, red, green and blue all 1); the other colours are
            // derived from it step by step.
            this.root.SetColor(System.Windows.Media.Color.FromScRgb(1, 1, 1, 1));
            this.FilterButtonColors(this.root);
            // IsHighlighted serves as a visited marker during colouring, so it is cleared
            // afterwards. The cast here requires every canvas child to be a HoverButton.
            foreach (HoverButton button in this.hexCanvas.Children) {
                button.IsHighlighted = false;
            }
        }

        private void FilterButtonColors(HoverButton button) {
            // Each step moves colour channels by 1/6. The threshold of 0.99 counts a channel that
            // reached about 1 through float rounding as full.
            float value = 1 / 6.0F;
            float max = 0.99F;
            System.Collections.Generic.List<HoverButton> colorCombButtonList = new System.Collections.Generic.List<HoverButton>(6);
            for (int i = 0; i < 6; ++i) {
                HoverButton child = button.GetChildButtons()[i];
                if (child != null) {
                    // Buttons that are already highlighted have been coloured, including the one
                    // this walk came from, so each button is coloured once.
                    if (!child.IsHighlighted) {
                        System.Windows.Media.Color newColor = button.GetColor();
                        // Opposite slots act on opposite channels: slots 0 and 3 act on red
                        // against green plus blue, 1 and 4 on blue against red plus green, and 2
                        // and 5 on green against red plus blue. From white, slot 0 finds green and
                        // blue full and lowers red to 5/6, while slot 1 finds blue full and lowers
                        // red and green to 5/6.
                        switch (i) {
                        case 0:
                            if (newColor.ScG < max && newColor.ScB < max) {
                                // Each channel change is clamped to the range 0 to 1.
                                newColor.ScG = System.Math.Min(System.Math.Max(0, newColor.ScG + value), 1);
                                newColor.ScB = System.Math.Min(System.Math.Max(0, newColor.ScB + value), 1);
                            } else {
                                newColor.ScR = System.Math.Min(System.Math.Max(0, newColor.ScR - value), 1);
                            }
                            break;
                        case 1:
                            if (newColor.ScB < max) {
                                newColor.ScB = System.Math.Min(System.Math.Max(0, newColor.ScB + value), 1);
                            } else {
                                newColor.ScR = System.Math.Min(System.Math.Max(0, newColor.ScR - value), 1);
                                newColor.ScG = System.Math.Min(System.Math.Max(0, newColor.ScG - value), 1);
                            }
                            break;
                        case 2:
                            if (newColor.ScR < max && newColor.ScB < max) {
                                newColor.ScR = System.Math.Min(System.Math.Max(0, newColor.ScR + value), 1);
                                newColor.ScB = System.Math.Min(System.Math.Max(0, newColor.ScB + value), 1);
                            } else {
                                newColor.ScG = System.Math.Min(System.Math.Max(0, newColor.ScG - value), 1);
                            }
                            break;
                        case 3:
                            if (newColor.ScR < max) {
                                newColor.ScR = System.Math.Min(System.Math.Max(0, newColor.ScR + value), 1);
                            } else {
                                newColor.ScG = System.Math.Min(System.Math.Max(0, newColor.ScG - value), 1);
                                newColor.ScB = System.Math.Min(System.Math.Max(0, newColor.ScB - value), 1);
                            }
                            break;
                        case 4:
                            if (newColor.ScR < max && newColor.ScG < max) {
                                newColor.ScR = System.Math.Min(System.Math.Max(0, newColor.ScR + value), 1);
                                newColor.ScG = System.Math.Min(System.Math.Max(0, newColor.ScG + value), 1);
                            } else {
                                newColor.ScB = System.Math.Min(System.Math.Max(0, newColor.ScB - value), 1);
                            }
                            break;
                        case 5:
                            if (newColor.ScG < max) {
                                newColor.ScG = System.Math.Min(System.Math.Max(0, newColor.ScG + value), 1);
                            } else {
                                newColor.ScR = System.Math.Min(System.Math.Max(0, newColor.ScR - value), 1);
                                newColor.ScB = System.Math.Min(System.Math.Max(0, newColor.ScB - value), 1);
                            }
                            break;
                        }
                        child.SetColor(newColor);
                        child.IsHighlighted = true;
                        colorCombButtonList.Add(child);
                    }
                }
            }
            // The button is marked before its children are visited, so they do not colour it again
            // through their back links.
            button.IsHighlighted = true;
            // Recursion into the children happens only after all of this button's neighbours are
            // coloured.
            foreach (HoverButton child in colorCombButtonList) {
                this.FilterButtonColors(child);
            }
        }

        private void ChildButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Only HoverButtons are wired to this handler, so the cast yields a button.
            HoverButton localButton = sender as HoverButton;
            this.myColor = localButton.GetColor();
            this.OnColorChanged();
        }

        private void OnColorChanged() {
            // When no handler is registered, the new colour is stored but nothing is raised.
            if (this.colorChanged != null) {
                this.colorChanged(this, new ColorEventArgs(this.myColor));
            }
        }
    }
}
