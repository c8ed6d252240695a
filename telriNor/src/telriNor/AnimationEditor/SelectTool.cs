/*
 * Selects bones by clicking. A left click hit-tests the scene. A bone visual becomes the
 * selection, on the tool's character and on the bone's own character. A marker overlay asks the
 * editor to jump to the clicked frame. Anything else, including empty space, clears the selection.
 * The tool draws nothing and ignores mouse moves and releases.
 */
using telriNor.CharacterAnimation;

using System.Windows.Forms;
using Microsoft.Xna.Framework;

namespace telriNor.AnimationEditor
{
	public class SelectTool : ToolBase
	{
    	/// <summary>
    	/// The last bone this tool selected, kept so its character's selection can be cleared
    	/// before a new one is set.
    	/// </summary>
    	protected Bone3D selectedBone;
		
		protected override void LoadContent()
		{
		}

		protected override void OnAttach()
		{
		}

		protected override void OnDetach()
		{
		}

		public override void OnMouseDown(MouseEventArgs e) 
		{
        	if (e.Button == MouseButtons.Left)
        	{
            	var point = animationEditor.ToBackBufferCoords(e.Location);

            	SceneComponent sceneNode = scene.HitTest(point);
            	if (sceneNode != null && sceneNode is BoneVisual)
				{
	             	var joint = sceneNode as BoneVisual;
					if(selectedBone != null)
					{
	             		// Clears the selection on the previously picked bone's character, which
	             		// can differ from the tool's character.
	             		selectedBone.Character.Selection = null;
					}
	            	selectedBone = joint.GetBone();
	            	character.Selection = selectedBone;
	            	joint.GetBone().Character.Selection = selectedBone;
        		}
        		else
		    	if (sceneNode != null && sceneNode is MarkerOverlay)
				{
		             // The jump happens only when the editor has a GoToFrameAction set; the
		             // selection is left as it is.
		             if(animationEditor.GoToFrameAction != null)
		             {
		                 var pane = (MarkerOverlay)sceneNode;
		                 animationEditor.GoToFrameAction(pane.GetSelectedFrame());
		             }
		        }
				else
				{
					if(selectedBone != null)
					{
		            		selectedBone.Character.Selection = null;
					}
	            	selectedBone = null;
	            	character.Selection = null;
				}
				// Repaints after every left click, whatever was hit.
				animationEditor.Invalidate();

            }
		}

		public override void OnMouseMove(MouseEventArgs e)
		{
		}

		public override void OnMouseUp(MouseEventArgs e)
		{
		}

    }
}
