/*
 * Holds a mesh part's imported skinned vertices, texture, name and cull mode, and describes itself
 * through ToString.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using telriNor.CharacterAnimation;
using telriNor.Skinning;

public sealed class Bone
{
    public ImportedSkinnedVertex[] ImportedVertices;
    public Texture2D Texture;
    public string Name;
    /// <summary>
    /// By default both faces of each triangle are drawn.
    /// </summary>
    public CullMode CullMode = CullMode.None;

    /// <summary>
    /// Puts Name between two looked-up strings after the base text; a null Name leaves that gap
    /// empty.
    /// </summary>
    public override string ToString()
    {
        return base.ToString() + StringLookup.LoadString(-1634217445) + Name + StringLookup.LoadString(-1634217373);
    }
}
