/*
 * Base class for editor tools. Init binds a tool to the scene, its character and the editor, then
 * lets the subclass load content and registers the tool with the editor. IsChecked switches a tool
 * on or off: turning it on activates it in the editor and then attaches it, and turning it off
 * detaches it. Subclasses supply the mouse handlers.
 */
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;

namespace telriNor.AnimationEditor
{
	public abstract class ToolBase
	{
        protected CharacterModel scene;
        protected Character3D character;
        protected AnimationEditor animationEditor;
		
		bool isChecked;

		protected abstract void LoadContent();
        protected abstract void OnAttach();
		protected abstract void OnDetach();

        public abstract void OnMouseDown(MouseEventArgs e);
        public abstract void OnMouseUp(MouseEventArgs e);
        public abstract void OnMouseMove(MouseEventArgs e);

		protected static Vector3 ProjectVectorOnPlane(Vector3 v, Vector3 normal)
		{
			// Equals v·|n|² − n·(v·n), the projection of v onto the plane only when normal has
			// unit length.
			return Vector3.Cross (normal, Vector3.Cross (v, normal));
		}
		
		public void Init(CharacterModel scene, AnimationEditor animationEditor)
		{
            this.scene = scene;
            this.character = scene.Character3D;
            this.animationEditor = animationEditor;
			
			// Runs after the fields are set, so subclasses can build visuals from scene.
			LoadContent();

        	animationEditor.Tools.Add(this);
		}

		public bool IsChecked
		{
			get 
			{
				return isChecked;
			}
			set 
			{
				// Only real changes run OnAttach or OnDetach; setting the same value again just
				// stores it.
				if (value  && !isChecked)
				{
					isChecked = value;
                    // The editor is told to activate this tool before OnAttach runs.
                    animationEditor.Activate(this);
					OnAttach();
				}
				else if (!value && isChecked)
				{
					OnDetach();
				}
				this.isChecked = value;
			}
		}
		
	}
}
