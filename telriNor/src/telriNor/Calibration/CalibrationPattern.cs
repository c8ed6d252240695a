  /*
   * Builds a ROWS by COLUMNS checkerboard centred on the origin as one triangle list, plus a point
   * list of the board's corner positions, and draws either one through the "Horopter" effect. The
   * constructor runs Tesselate first, because Tesselate creates both vertex arrays, and their
   * lengths size the two GPU buffers. Tesselate lays out each patch as a unit square and colours
   * it by row and column parity. Position then shrinks and shifts the patch into place before its
   * four corners are recorded. The corner list and array are static, so each new instance replaces
   * what earlier ones built.
   */
  using System;
using System.Collections.Generic;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Windows.Forms;
using System.Windows;

namespace telriNor.Calibration
{
    public class CalibrationPattern
    {
        #region Variable declarations
        /// <summary>
        /// A 19 by 19 board gives 361 patches, 2166 triangle-list vertexes and a 400-entry corner
        /// array.
        /// </summary>
        public const int ROWS = 19;
        public const int COLUMNS = 19;
        private const int V = 6; // # of vertexes per patch
        private const int VBG = 0; // # of background vertexes
        private VertexDeclaration vertexDeclaration;
        private VertexBuffer vertexBuffer;
        private GraphicsDevice device;
        private VertexPositionColor[] v;
        private Effect effect;
        private Vector3[] topLefts;
        private Vector3[] topRights;
        private Vector3[] bottomLefts;
        private Vector3[] bottomRights;
        private static List<Vector3> uniqueVertexPositions;
        /// <summary>
        /// Draw also reads this array for the point count, so its length has to stay equal to what
        /// uniqueVertexBuffer was filled with.
        /// </summary>
        public static VertexPositionColor[] UniqueVertexes;
        private VertexBuffer uniqueVertexBuffer;
        /// <summary>
        /// With 19 columns the far value is 19/38 = 0.5, and -1/2 is the board's opposite outer edge.
        /// </summary>
        public static Vector3[] Corners = new Vector3[] {
            new Vector3(-1/2f, -1/2f, 0),
            new Vector3( COLUMNS/(2f*COLUMNS), -1/2f, 0),
            new Vector3(-1/2f,  ROWS/(2f*ROWS), 0),
            new Vector3( COLUMNS/(2f*COLUMNS),  ROWS/(2f*ROWS), 0)
        };
        #endregion

        /// <summary>
        /// With no culling the flat board shows from either side, whatever its winding becomes
        /// after the world transform.
        /// </summary>
        CullMode cullMode = CullMode.None;
        public CalibrationPattern(Scene scene){
            device = scene.GraphicsDevice;
            vertexDeclaration = new VertexDeclaration(device, VertexPositionColor.VertexElements);
            Tesselate();
            vertexBuffer = new VertexBuffer(device, v.Length*VertexPositionColor.SizeInBytes, BufferUsage.WriteOnly);
            vertexBuffer.SetData(v);
            uniqueVertexBuffer = new VertexBuffer(device, UniqueVertexes.Length*VertexPositionColor.SizeInBytes, BufferUsage.WriteOnly);
            uniqueVertexBuffer.SetData(UniqueVertexes);
            effect = scene.Content.Load<Effect>("Horopter");
        }

        public void Draw(Matrix world, Matrix view, Matrix projection, float k1, float k2){
            Draw(world, view, projection, k1, k2, true, false);
        }
        public void DrawPoints(Matrix world, Matrix view, Matrix projection, float k1, float k2){
            Draw(world, view, projection, k1, k2, false, true);
        }
        /// <summary>
        /// Runs every pass of every technique in the effect, not only one technique; each pass
        /// draws the triangles, the points or both, according to the two flags.
        /// </summary>
        private void Draw(Matrix world, Matrix view, Matrix projection, float k1, float k2, bool patternEnabled, bool pointsEnabled){
            device.RenderState.CullMode = cullMode;
            effect.Parameters["World"].SetValue(world);
            effect.Parameters["View"].SetValue(view);
            effect.Parameters["Projection"].SetValue(projection);
            // The viewport's width over its height, e.g. 1280 by 720 gives about 1.78; k1 and k2
            // are passed to the shader unchanged.
            float AR = device.Viewport.Width/(float)device.Viewport.Height;
            effect.Parameters["AR"].SetValue(AR);
            effect.Parameters["k1"].SetValue(k1);
            effect.Parameters["k2"].SetValue(k2);
            // SaveStateMode.SaveState has End restore the device state saved at Begin.
            effect.Begin(SaveStateMode.SaveState);
            int i, j;
            for (i = 0; i < effect.Techniques.Count; i++){
                for (j = 0; j < effect.Techniques[i].Passes.Count; j++){
                    effect.Techniques[i].Passes[j].Begin();
                    device.VertexDeclaration = vertexDeclaration;
                    if (patternEnabled){
                        device.Vertices[0].SetSource(vertexBuffer, 0, VertexPositionColor.SizeInBytes);
                        // Six vertexes per patch make two triangles, so 2166/3 = 722 triangles.
                        device.DrawPrimitives(PrimitiveType.TriangleList, 0, v.Length/3);
                    }
                    if (pointsEnabled){
                        device.RenderState.PointSize = 4;
                        device.Vertices[0].SetSource(uniqueVertexBuffer, 0, VertexPositionColor.SizeInBytes);
                        device.DrawPrimitives(PrimitiveType.PointList, 0, UniqueVertexes.Length);
                    }
                    effect.Techniques[i].Passes[j].End();
                }
            }
            effect.End();
        }
        private void Tesselate(){
            v = new VertexPositionColor[(ROWS*COLUMNS*V)+VBG];
            topLefts = new Vector3[ROWS*COLUMNS];
            topRights = new Vector3[ROWS*COLUMNS];
            bottomLefts = new Vector3[ROWS*COLUMNS];
            bottomRights = new Vector3[ROWS*COLUMNS];
            uniqueVertexPositions = new List<Vector3>((ROWS+1)*(COLUMNS+1));

            // Set up background vertexes, don't need these.
            for (int i = 0; i < VBG; ++i){
                v[i].Color = Color.White;
            }
            // Set up checkerboard patches
            for (int i = 0; i < v.Length; ++i){
                // Every vertex starts black, so the per-patch pass only has to turn the white
                // patches white.
                v[i].Color = Color.Black;
            }
            for (int row = 0; row < ROWS; ++row){
                for (int column = 0; column < COLUMNS; ++column){
                    Tesselate(row, column);
                }
            }
            // Make an array of all these different individual corners.
            int j = 0;
            // The 361 bottom-right corners, one top-right per column, one bottom-left per row and
            // a single top-left give 361+19+19+1 = 400, which equals (ROWS+1)*(COLUMNS+1).
            UniqueVertexes = new VertexPositionColor[bottomRights.Length+ROWS+COLUMNS+1];
            for (int i = 0; i < bottomRights.Length; ++i){
                UniqueVertexes[j++].Position = bottomRights[i];
            }
            for (int column = 0; column < COLUMNS; ++column){
                UniqueVertexes[j++].Position = topRights[column];
            }
            for (int row = 0; row < ROWS; ++row){
                UniqueVertexes[j++].Position = bottomLefts[row*COLUMNS];
            }
            UniqueVertexes[j++].Position = topLefts[0];
            // Strip away any duplicates.
            for (int i = 0; i < v.Length; ++i){
                AddUniqueVertex(v[i].Position);
            }
            for (int i = 0; i < uniqueVertexPositions.Count; ++i){
                UniqueVertexes[i].Position = uniqueVertexPositions[i];
                UniqueVertexes[i].Color = Color.Violet;
            }
        }
        /// <summary>
        /// List.Contains scans the whole list, so the pass over all 2166 vertexes costs quadratic
        /// time; the method returns 1 for a new position and 0 otherwise.
        /// </summary>
        private static int AddUniqueVertex(Vector3 v){
            if (!uniqueVertexPositions.Contains(v)){
                uniqueVertexPositions.Add(v);
                return 1;
            }
            return 0;
        }
        private void Tesselate(int row, int column){
            // Patches are stored row by row, six vertexes each; e.g. row 1, column 2 starts at
            // (1*19+2)*6 = 126.
            int i = (row*COLUMNS+column)*V;
            Vector3 a = new Vector3(0, 1, 0);
            Vector3 b = new Vector3(1, 1, 0);
            Vector3 c = new Vector3(0, 0, 0);
            Vector3 d = new Vector3(1, 0, 0);
            // The two triangles a-b-d and a-d-c cover the unit square, with a at the top left and
            // c at the bottom left.
            v[i+0].Position = a;
            v[i+1].Position = b;
            v[i+2].Position = d;
            v[i+3].Position = a;
            v[i+4].Position = d;
            v[i+5].Position = c;
            int row1 = column; // Silly that this takes the exact same # of variables as the other one but variable name that I used is named differently (trivially changeable)
            // Adding one on even rows flips the parity from row to row. Row 0, column 0 gives 1
            // and stays black; row 0, column 1 gives 2 and turns white; row 1, column 0 gives 0
            // and turns white.
            if (row%2 == 0) row1++;
            if (row1%2 == 0) {
                for (int j = 0; j < V; ++j){
                    v[i+j].Color = Color.White;
                }
            }
            // Position has to run before the corners are copied, otherwise they would hold
            // unit-square coordinates.
            Position(row, column);
            topLefts[row*COLUMNS+column] = v[i+0].Position;
            topRights[row*COLUMNS+column] = v[i+1].Position;
            bottomLefts[row*COLUMNS+column] = v[i+5].Position;
            bottomRights[row*COLUMNS+column] = v[i+4].Position;
        }
        private void Position(int row, int column){
            int i = (row*COLUMNS+column)*V;
            // Each square is scaled to 1/COLUMNS by 1/ROWS and shifted so that column 0 starts at
            // x = -0.5. Column 18's right edge then lands at -0.5 + 18/19 + 1/19 = 0.5, matching
            // Corners; Z stays 0.
            double xoffset = -.5 + column/(double)COLUMNS;
            double yoffset = -.5 + row/(double)ROWS;
            for (int j = 0; j < V; ++j){
                double x = v[i+j].Position.X;
                double y = v[i+j].Position.Y;
                double z = v[i+j].Position.Z;
                x = x/COLUMNS;
                y = y/ROWS;
                x += xoffset;
                y += yoffset;
                v[i+j].Position.X = (float)x;
                v[i+j].Position.Y = (float)y;
            }
        }
    }
}
