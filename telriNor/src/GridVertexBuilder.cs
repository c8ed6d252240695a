/*
 * Builds vertex pairs, two per grid point, all in blue at Z 0, that show how grid points move. A
 * single grid gives a pair from each cell's center to its point. Two grids give a pair joining
 * each start point and its end point. A stack of layers chains these: the first layer pairs with
 * the cell centers, and each later layer pairs with the layer before it. All positions pass
 * through ToClipSpace before they become vertices.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class GridVertexBuilder : MarkerMeshBuilder
{
    public VertexPositionColor[] BuildGridVertices(Vector2[] points, int columns, int rows)
    {
        // Only the first columns × rows points are read. They are copied so that the in-place
        // ToClipSpace conversion leaves the caller's array untouched.
        Vector2[] positions = new Vector2[columns * rows];
        for (int i = 0; i < columns * rows; i++)
            positions[i] = points[i];

        VertexPositionColor[] vertices = new VertexPositionColor[columns * rows * 2];
        for (int x = 0; x < columns; x++)
        {
            for (int y = 0; y < rows; y++)
            {
                // Cell centers are normalized to 0..1: with columns 4 and rows 2, cell x 1, y 0
                // has center (0.375, 0.25).
                Vector2 center = new Vector2((x + 0.5f) / columns, (y + 0.5f) / rows);
                center = ToClipSpace(center);
                positions[x + y * columns] = ToClipSpace(positions[x + y * columns]);

                // Points are read row-major (x + y × columns), and each cell's pair sits at twice
                // that index: center first, then the point.
                vertices[(x + columns * y) * 2] = new VertexPositionColor(new Vector3(center.X, center.Y, 0f), Color.Blue);
                vertices[(x + columns * y) * 2 + 1] = new VertexPositionColor(new Vector3(positions[x + y * columns].X, positions[x + y * columns].Y, 0f), Color.Blue);
            }
        }

        return vertices;
    }

    public VertexPositionColor[] BuildPairedGridVertices(Vector2[] startPoints, Vector2[] endPoints, int columns, int rows)
    {
        Vector2[] starts = new Vector2[columns * rows];
        Vector2[] ends = new Vector2[columns * rows];
        for (int i = 0; i < columns * rows; i++)
        {
            starts[i] = startPoints[i];
            ends[i] = endPoints[i];
        }

        VertexPositionColor[] vertices = new VertexPositionColor[columns * rows * 2];
        for (int x = 0; x < columns; x++)
        {
            for (int y = 0; y < rows; y++)
            {
                // Here points are read column-major (x × rows + y), unlike BuildGridVertices, and
                // the end point comes first in each pair.
                int idx = x * rows + y;
                starts[idx] = ToClipSpace(starts[idx]);
                ends[idx] = ToClipSpace(ends[idx]);

                vertices[idx * 2] = new VertexPositionColor(new Vector3(ends[idx].X, ends[idx].Y, 0f), Color.Blue);
                vertices[idx * 2 + 1] = new VertexPositionColor(new Vector3(starts[idx].X, starts[idx].Y, 0f), Color.Blue);
            }
        }

        return vertices;
    }

    public VertexPositionColor[] BuildLayeredGridVertices(Vector4[] points, int rows, int columns, int layers)
    {
        // Each layer is rows × columns consecutive entries of points, and only X and Y are used.
        // Layer L's pairs land at offset L × layerSize × 2: with rows 2, columns 3 and 2 layers
        // the result holds 24 vertices, and layer 1 starts at 12.
        int layerSize = rows * columns;
        VertexPositionColor[] result = new VertexPositionColor[layerSize * 2 * layers];
        VertexPositionColor[] layerVertices = new VertexPositionColor[layerSize * 2];
        Vector2[] previous = new Vector2[layerSize];
        Vector2[] current = new Vector2[layerSize];

        for (int layer = 0; layer < layers; layer++)
        {
            if (layer == 0)
            {
                for (int i = 0; i < layerSize; i++)
                {
                    previous[i].X = points[layer * layerSize + i].X;
                    previous[i].Y = points[layer * layerSize + i].Y;
                }
                layerVertices = BuildGridVertices(previous, columns, rows);
            }
            else
            {
                for (int i = 0; i < layerSize; i++)
                {
                    previous[i].X = points[(layer - 1) * layerSize + i].X;
                    previous[i].Y = points[(layer - 1) * layerSize + i].Y;
                    current[i].X = points[layer * layerSize + i].X;
                    current[i].Y = points[layer * layerSize + i].Y;
                }
                layerVertices = BuildPairedGridVertices(previous, current, columns, rows);
            }

            for (int i = 0; i < layerSize * 2; i++)
                result[layer * layerSize * 2 + i] = layerVertices[i];
        }

        return result;
    }
}
