/*
 * Hosts the XNA-rendered character scene inside a Windows Forms control and passes mouse input to
 * editing tools. CreateHandle builds the service container. Only when the device reports a pixel
 * or vertex shader major version of at least MinShaderVersion does it create and load the
 * CharacterModel, the orbit camera tool and the five editing tools. Otherwise scene and OrbitTool
 * stay null, and painting just clears to orange-red. Mouse events go to each tool in Tools whose
 * IsChecked is set, pose edits are announced through PoseChanged, and property changes on the
 * scene's characters trigger repaints.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Forms;
using i = telriNor;
using telriNor.XnaIntegration;
using telriNor.SceneGraph;
using telriNor.CharacterAnimation;

namespace telriNor.AnimationEditor
{
    public class AnimationEditor : XnaFormsControl
    {
        public const int MinShaderVersion = 3;

        private SceneServiceContainer services;

        private CharacterModel scene;
        public CharacterModel Scene
        {
            get { return scene; }
        }

        public SelectTool SelectTool = new SelectTool();
        public MoveTool MoveTool = new MoveTool();
        public RotateTool RotateTool = new RotateTool();
        public ZCorrectTool ZCorrectTool = new ZCorrectTool();
        public IKMoveTool IKMoveTool = new IKMoveTool();
        public OrbitTool OrbitTool;
        /// <summary>
        /// Mouse dispatch iterates this list, not the individual tool fields, so a tool receives
        /// input only while it is in this list and checked.
        /// </summary>
        public List<ToolBase> Tools = new List<ToolBase>();

        private ToolBase currentTool;

        public event EventHandler PoseChanged;

        Action<int> goToFrameAction;
        public Action<int> GoToFrameAction
        {
            get { return goToFrameAction; }
            set { goToFrameAction = value; }
        }

        public AnimationEditor()
            : base()
        {
            
        }

        /// <summary>
        /// Unchecks the previously active tool and records the new one; it does not itself set the
        /// new tool's IsChecked.
        /// </summary>
        public void Activate(ToolBase tool)
        {
            if (currentTool != null) currentTool.IsChecked = false;
            currentTool = tool;
        }

        protected override void CreateHandle()
        {
            base.CreateHandle();
            services = new SceneServiceContainer();
            // The control registers itself as the IGraphicsDeviceService, so code given the
            // container can reach the graphics device through it.
            services.AddService(typeof(IGraphicsDeviceService), this);
            GraphicsDevice.RenderState.StencilEnable = false;
            

            int psv = GraphicsDevice.GraphicsDeviceCapabilities.PixelShaderVersion.Major;
            int vsv = GraphicsDevice.GraphicsDeviceCapabilities.VertexShaderVersion.Major;

            // The test uses ||, so a device with, say, pixel shader 2 and vertex shader 3 still
            // gets a scene.
            if (psv >= MinShaderVersion || vsv >= MinShaderVersion)
            {
                scene = new CharacterModel();
                // The handler is attached before Init and LoadContent, so any character change
                // those calls raise is already observed.
                scene.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(scene_PropertyChanged);
                scene.Init(services);
                scene.LoadContent();
                // OrbitTool needs the loaded scene and hooks the control's mouse events itself
                // rather than joining Tools.
                this.OrbitTool = new OrbitTool(this, scene);

                SelectTool.Init(scene, this);
                MoveTool.Init(scene, this);
                RotateTool.Init(scene, this);
                ZCorrectTool.Init(scene, this);
                IKMoveTool.Init(scene, this);

                SelectTool.IsChecked = true;
            }
        }

        /// <summary>
        /// Both the main and the target character are watched; whenever either property is
        /// reassigned, the new object gets the repaint handler.
        /// </summary>
        void scene_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Character3D":
                    OnSceneCharacterChanged(scene.Character3D); break;

                case "TargetCharacter3D":
                    OnSceneCharacterChanged(scene.TargetCharacter3D); break;
            }
        }
        private void OnSceneCharacterChanged(Character3D character)
        {
            if (character != null)
                character.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Character3D_PropertyChanged);
        }
        void Character3D_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Character3D character = (Character3D)sender;
            // Handlers are not removed when a character is replaced; instead a character that is
            // no longer either scene character unsubscribes itself on its next change, without a
            // repaint.
            if (character != scene.Character3D && character != scene.TargetCharacter3D)
            {
                character.PropertyChanged -= Character3D_PropertyChanged;
                return;
            }
            Invalidate();
        }
        
        protected override void OnPaint(PaintEventArgs e)
        {
            // A lost device becomes NotReset once it can be restored; resetting here with the
            // control's PresentationParameters lets drawing resume, and nothing is drawn while the
            // status is anything but Normal.
            if (GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.NotReset)
            {
                GraphicsDevice.Reset(PresentationParameters);
            }
            if (GraphicsDevice.GraphicsDeviceStatus == GraphicsDeviceStatus.Normal)
            {
                GraphicsDevice.SetRenderTarget(0, null);
                GraphicsDevice.Viewport = viewport;

                if (scene != null)
                    scene.Draw();
                else
                    GraphicsDevice.Clear(Color.OrangeRed);


                // Presents only the viewport-sized area starting at the back buffer's top-left
                // corner.
                Rectangle textureViewport = new Rectangle(0, 0, viewport.Width, viewport.Height);
                
                try
                {
                    // A device lost during Present drops that frame; the next paint goes through
                    // the status checks above.
                    GraphicsDevice.Present(textureViewport, null, IntPtr.Zero);
                }
                catch (DeviceLostException)
                {
                    
                }
            }
        }
        
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Keeps the scene's default viewport equal to the control's, since OrbitTool projects
            // and unprojects through scene.DefaultViewport.
            if (scene != null)
                scene.DefaultViewport = viewport;
        }
        
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // base.OnMouseDown raises the MouseDown event first, so OrbitTool's handler runs
            // before any checked tool in Tools sees the press.
            base.OnMouseDown(e);

            foreach (ToolBase tool in Tools)
            {
                if (tool.IsChecked)
                {
                    tool.OnMouseDown(e);
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            foreach (ToolBase tool in Tools)
            {
                if (tool.IsChecked)
                {
                    tool.OnMouseUp(e);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            foreach (ToolBase tool in Tools)
            {
                if (tool.IsChecked)
                {
                    tool.OnMouseMove(e);
                }
            }
        }

        /// <summary>
        /// Called by the tools after each drag step that edits the current pose.
        /// </summary>
        public virtual void OnPoseChanged()
        {
            if (PoseChanged != null)
                PoseChanged(this, new EventArgs());
        }
    }
}
