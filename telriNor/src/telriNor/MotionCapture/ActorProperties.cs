/*
 * Binds a character's look to a data-bound settings view: every property reads from or writes to
 * the appearance object held by the skin mesh of the scene's character visualizer. Most setters
 * store the value and then call OnChanged, which reapplies the appearance to the skin, repaints
 * the scene and raises PropertyChanged for every bound name. The ClothingModel and ShirtColor
 * setters also keep the forearm colour in line with the chosen clothing, keeping a custom arms
 * colour in armsColorBak across clothing switches. Save and Load write and read the appearance as
 * a binary-serialized file, and Load then refreshes the skin and the bindings.
 */
using System.ComponentModel;
using Microsoft.Xna.Framework.Graphics;

namespace telriNor.MotionCapture
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using telriNor.CharacterAnimation;

    /// <summary>
    /// MVVM for setting the characters features.
    /// </summary>
    public class ActorProperties : INotifyPropertyChanged
    {
        /// <summary>
        /// Supplies the skin and character in the constructor, and OnChanged uses it to repaint
        /// after each change.
        /// </summary>
        private CharacterModel scene;
        private SkinMesh skin;
        private Character3D character;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActorProperties"/> class.
        /// </summary>
        /// <param name="scene">Scene viewer to render</param>
        public ActorProperties(CharacterModel scene)
        {
            this.scene = scene;
            this.skin = scene.Character3DVisualizer.Skin;
            this.character = scene.Character3D;
            // Copies the character's height and mass into the appearance before the first
            // OnChanged, so the first ApplyAppearance builds the skin with the character's body
            // dimensions.
            this.skin.GetAppearance().Height = this.character.Height;
            this.skin.GetAppearance().Weight = this.character.Mass;
            // Goes through the property, whose setter only stores the flag; it neither repaints
            // nor notifies.
            this.HandsColorSameAsFace = true;

            // Applies the copied height and weight to the skin and draws the first frame.
            OnChanged();
        }

        /// <summary>
        /// Character Gender.
        /// </summary>
        public Gender Gender
        {
            get { return this.skin.GetAppearance().Gender; }
            set
            {
                this.skin.GetAppearance().Gender = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Character height.
        /// </summary>
        public float Height
        {
            // The getter reads the height from the character, while the setter writes it into the
            // appearance.
            get { return this.character.Height; }
            set
            {
                this.skin.GetAppearance().Height = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Character weight.
        /// </summary>
        public float Weight { get { return this.character.Mass; } }

        /// <summary>
        /// Character Body Mass Index.
        /// </summary>
        public float BodyMassIndex
        {
            get { return this.skin.GetAppearance().BodyMassIndex; }
            set
            {
                this.skin.GetAppearance().BodyMassIndex = value;
                OnChanged();
            }
        }

        private bool handsColorSameAsFace;
        /// <summary>
        /// Whether the hands use the same color as the face.
        /// </summary>
        public bool HandsColorSameAsFace
        {
            get { return this.handsColorSameAsFace; }
            // Unlike the other setters, this one does not call OnChanged, so setting it triggers
            // no repaint and no notification.
            set { this.handsColorSameAsFace = value; }
        }

        /// <summary>
        /// Character clothing.
        /// </summary>
        public ClothingModel ClothingModel
        {
            get { return this.skin.GetAppearance().ClothingModel; }
            set
            {
                // The colour logic runs only on a real change, but OnChanged further down runs
                // even when the same model is set again.
                if (this.skin.GetAppearance().ClothingModel != value)
                {
                    // Before leaving the layered model, the custom forearm colour is stored so it
                    // can be restored when that model is chosen again.
                    if (this.skin.GetAppearance().ClothingModel == ClothingModel.TShirtOverLongSleeveShirt)
                        armsColorBak = this.skin.GetAppearance().ArmsColor;

                    this.skin.GetAppearance().ClothingModel = value;

                    // Picks the arms colour for the new clothing. TShirt uses the hands colour,
                    // for bare forearms. TShirtOverLongSleeveShirt keeps the current arms colour
                    // unless it was derived, which means it equals the shirt or hands colour. Any
                    // other model makes the arms match the shirt. For example, with the layered
                    // model and blue arms, switching to TShirt stores blue and sets the arms to
                    // the hands colour. Switching back finds the arms equal to the hands colour
                    // and restores blue.
                    switch (value)
                    {
                        case ClothingModel.TShirt:
                            this.skin.GetAppearance().ArmsColor = this.skin.GetAppearance().HandsColor;
                            break;
                        case ClothingModel.TShirtOverLongSleeveShirt:
                            if (this.skin.GetAppearance().ArmsColor == this.skin.GetAppearance().ShirtColor ||
                                this.skin.GetAppearance().ArmsColor == this.skin.GetAppearance().HandsColor)
                                this.skin.GetAppearance().ArmsColor = armsColorBak;
                            break;
                        default:
                            this.skin.GetAppearance().ArmsColor = this.skin.GetAppearance().ShirtColor;
                            break;
                    }
                }
                OnChanged();
            }
        }

        /// <summary>
        /// T-Shirt Sleeve length decorator.
        /// </summary>
        public float ShirtLength
        {
            get { return this.skin.GetAppearance().ShirtLength; }
            set
            {
                this.skin.GetAppearance().ShirtLength = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Long Sleeve length decorator.
        /// </summary>
        public float LongSleeveLength
        {
            get { return this.skin.GetAppearance().LongSleeveLength; }
            set
            {
                this.skin.GetAppearance().LongSleeveLength = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Short Sleeve length decorator.
        /// </summary>
        public float ShortSleeveLength
        {
            get { return this.skin.GetAppearance().ShortSleeveLength; }
            set
            {
                this.skin.GetAppearance().ShortSleeveLength = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Chest size decorator.
        /// </summary>
        public float ChestSize
        {
            get { return this.skin.GetAppearance().ChestSize; }
            set
            {
                this.skin.GetAppearance().ChestSize = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Bust size decorator.
        /// </summary>
        public float BustSize
        {
            get { return this.skin.GetAppearance().BustSize; }
            set
            {
                this.skin.GetAppearance().BustSize = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Waist size decorator.
        /// </summary>
        public float WaistSize
        {
            get { return this.skin.GetAppearance().WaistSize; }
            set
            {
                this.skin.GetAppearance().WaistSize = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Hips size decorator.
        /// </summary>
        public float HipsSize
        {
            get { return this.skin.GetAppearance().HipsSize; }
            set
            {
                this.skin.GetAppearance().HipsSize = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Belly size decorator.
        /// </summary>
        public float BellySize
        {
            get { return this.skin.GetAppearance().BellySize; }
            set
            {
                this.skin.GetAppearance().BellySize = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Shirt color.
        /// </summary>
        public Color ShirtColor
        {
            get { return this.skin.GetAppearance().ShirtColor; }
            set
            {
                this.skin.GetAppearance().ShirtColor = value;
                // For models other than TShirt and the layered one, the sleeves belong to the
                // shirt, so the forearms follow a new shirt colour. For those two models, the arms
                // keep their own colour.
                if (this.ClothingModel != CharacterAnimation.ClothingModel.TShirt &&
                    this.ClothingModel != CharacterAnimation.ClothingModel.TShirtOverLongSleeveShirt)
                    this.skin.GetAppearance().ArmsColor = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Pants color.
        /// </summary>
        public Color PantsColor
        {
            get { return this.skin.GetAppearance().PantsColor; }
            set
            {
                this.skin.GetAppearance().PantsColor = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Gloves/Hands color.
        /// </summary>
        public Color HandsColor
        {
            get { return this.skin.GetAppearance().HandsColor; }
            set
            {
                this.skin.GetAppearance().HandsColor = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Head/Skin color.
        /// </summary>
        public Color HeadColor
        {
            get { return this.skin.GetAppearance().HeadColor; }
            set
            {
                this.skin.GetAppearance().HeadColor = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Shoes color.
        /// </summary>
        public Color ShoesColor
        {
            get { return this.skin.GetAppearance().ShoesColor; }
            set
            {
                this.skin.GetAppearance().ShoesColor = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Hair color.
        /// </summary>
        public Color HairColor
        {
            get { return this.skin.GetAppearance().HairColor; }
            set
            {
                this.skin.GetAppearance().HairColor = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Forearms color.
        /// </summary>
        public Color ArmsColor
        {
            get { return this.skin.GetAppearance().ArmsColor; }
            set
            {
                this.skin.GetAppearance().ArmsColor = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Starts as red, so red is restored if the layered model is chosen with arms equal to the
        /// shirt or hands colour before any colour has been stored.
        /// </summary>
        private Color armsColorBak = Color.Red;

        /// <summary>
        /// Fire OnChanged for al dpendency properties.
        /// </summary>
        public void OnChanged()
        {
            // Applies the appearance before repainting so the frame shows the new values. Every
            // property name is then raised, because one setter can change others, such as
            // ClothingModel changing ArmsColor, and the Height and Weight getters read from the
            // character.
            this.skin.ApplyAppearance();
            this.scene.RepaintAndPresent();
            OnPropertyChanged("Height");
            OnPropertyChanged("Weight");
            OnPropertyChanged("BodyMassIndex");
            OnPropertyChanged("ClothingModel");
            OnPropertyChanged("Gender");
            OnPropertyChanged("ShirtLength");
            OnPropertyChanged("LongSleeveLength");
            OnPropertyChanged("ShortSleeveLength");
            OnPropertyChanged("ChestSize");
            OnPropertyChanged("BustSize");
            OnPropertyChanged("WaistSize");
            OnPropertyChanged("HipsSize");
            OnPropertyChanged("BellySize");
            OnPropertyChanged("ShirtColor");
            OnPropertyChanged("PantsColor");
            OnPropertyChanged("HandsColor");
            OnPropertyChanged("HeadColor");
            OnPropertyChanged("ShoesColor");
            OnPropertyChanged("HairColor");
            OnPropertyChanged("ArmsColor");
        }

        /// <summary>
        /// Private backing event behind the public PropertyChanged accessors, raised only through
        /// OnPropertyChanged.
        /// </summary>
        private event PropertyChangedEventHandler propertyChanged;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { this.propertyChanged += value; }
            remove { this.propertyChanged -= value; }
        }

        protected void OnPropertyChanged(string name)
        {
            // With no subscribers the delegate is null and nothing is raised.
            if (this.propertyChanged != null)
            {
                this.propertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Save the configuration into a file
        /// </summary>
        /// <param name="path">path file</param>
        public void Save(string path)
        {
            // Serializes only the appearance object. FileMode.Create overwrites an existing file
            // at that path.
            IFormatter formatter = new BinaryFormatter();
            Stream stream = new FileStream(path,
                                     FileMode.Create,
                                     FileAccess.Write, FileShare.None);
            formatter.Serialize(stream, this.skin.GetAppearance());
            stream.Close();
        }

        /// <summary>
        /// Loads a configuration from a file.
        /// </summary>
        /// <param name="path">path file</param>
        public void Load(string path)
        {
            // SavedTypesBinder is set as the formatter's Binder, so type names found in the file
            // are resolved through it during deserialization.
            IFormatter formatter = new BinaryFormatter { Binder = new Persistence.SavedTypesBinder() };
            Stream stream = new FileStream(path,
                                      FileMode.Open,
                                      FileAccess.Read, FileShare.None);
            // The 'as' cast gives null when the file holds something other than an
            // ActorAppearance, and that null is then passed to SetAppearance.
            this.skin.SetAppearance(formatter.Deserialize(stream) as ActorAppearance);
            stream.Close();

            // Assigns the loaded height back through the Height setter, which writes it into the
            // appearance and calls OnChanged. The OnChanged call that follows then runs a second
            // apply, repaint and notification pass.
            this.Height = this.skin.GetAppearance().Height;
            OnChanged();
        }
    }
}
