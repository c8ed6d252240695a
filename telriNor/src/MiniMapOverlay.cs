using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using telriNor;
using telriNor.SceneGraph;

public sealed class MiniMapOverlay : SceneComponent
{		
	public Texture2D[] tileTextures;
	public bool isEnabled = true;
	public bool useFixedTileSize = true;
	
        public override void Update(Scene scene)
        {
        }

		/// <summary>
		/// True when the point is at or right of the strip's left edge and no lower than its
		/// bottom, which is the top-right corner.
		/// </summary>
		public bool HitTest(Scene scene, Vector2 point)
		{
			if (tileTextures != null && isEnabled) 
			{
				Rectangle confidenceBarRect = GetConfidenceBarRect(scene);
				if (point.X >= confidenceBarRect.X) 
				{
					if (point.Y <= confidenceBarRect.Height) 
					{
						return true;
					}
				}
			}
			return false;
		}
		
		Rectangle GetConfidenceBarRect(Scene scene)
		{
			int heightRatio = Math.Max(5,tileTextures != null ? tileTextures.Length : 0);
			if (useFixedTileSize) {
				heightRatio = 16;
			}
			int width = scene.DefaultViewport.Width;
			int height = scene.DefaultViewport.Height;
			// Each tile is the viewport divided by heightRatio. Callers check tileTextures for
			// null before calling, because the next line reads its Length.
			Rectangle rect = new Rectangle(0, 0, width / heightRatio, height / heightRatio);
			// Right-aligns the tile row. On a 1280x720 viewport with fixed size, each tile is
			// 80x45, so three tiles start at X = 1280 - 240 = 1040.
			rect.X = width - rect.Width * tileTextures.Length;
			return rect;
		}

        public override void Draw(Scene scene)
        {
        	if (tileTextures != null && isEnabled) 
        	{
        		scene.SpriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred,SaveStateMode.SaveState);
        		Rectangle rect = GetConfidenceBarRect(scene);
        		for ( int i = 0; i < tileTextures.Length; ++i ) 
        		{
        			scene.SpriteBatch.Draw(tileTextures[i], rect, Color.White);
					rect.X += rect.Width;
        		}   
        		scene.SpriteBatch.End();
        	} 
        }
}
