/*
 * Draws one skeleton bone as a group of scene components: a sphere model, a mass renderer, a
 * joint-limit renderer, an axis gizmo and one BoneAxisVisual per child bone. A single
 * CapsuleVisual is kept outside that group and reused for every collision object. Initialize must
 * run before Update or Draw, since it creates all of these. Update registers the bone for hit
 * testing and passes the returned color to some of the elements. Draw re-tints the elements from
 * the bone's selection state, then draws joint limits, gizmo, mass and capsules separately under
 * their flags.
 */
using System.Collections.Generic;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using telriNor.SceneGraph;
using Microsoft.Xna.Framework.Graphics;

public sealed class BoneVisual : SceneComponent
{
    private Bone3D bone;
    private ScaledModelDrawer sphere;
    private JointLimitRenderer jointLimits;
    private BoneAxisGizmo axisGizmo;
    private SceneMassRenderer massObj;
    private CapsuleVisual capsule;

    /// <summary>
    /// Filled in Initialize; the capsule is never added, so it is updated and drawn through its own
    /// field.
    /// </summary>
    private List<SceneComponent> elements = new List<SceneComponent>();
    public bool ShowDirection = true;
    public bool ShowMass = true;
    public bool ShowCollisions = true;
    public Color DefaultColor = Color.YellowGreen;
    public Color HighlightColor = Color.BlueViolet;

    public BoneVisual(Bone3D bone)
    {
        this.bone = bone;
    }

    public static Color SelectedColor = Color.Magenta;

    public Bone3D GetBone()
    {
        return bone;
    }

    public override void Initialize(Scene scene)
    {
        sphere = new ScaledModelDrawer(scene.Content.Load<Model>(@"Resources\Models\sphere_100x100x100"));
        elements.Add(sphere);

        // Initialized here directly because it is not in the elements loop below.
        capsule = new CapsuleVisual();
        capsule.Initialize(scene);

        massObj = new SceneMassRenderer(bone.MassObject);
        elements.Add(massObj);
        jointLimits = new JointLimitRenderer(bone);
        elements.Add(jointLimits);

        axisGizmo = new BoneAxisGizmo(bone);
        elements.Add(axisGizmo);
        // Initializes the sphere, mass, joint-limit and gizmo elements; the child axis visuals
        // added after this loop initialize themselves.
        foreach (var element in elements)
        {
            element.Initialize(scene);
        }

        BoneAxisVisual bModel;
        // Colors are copied from DefaultColor and HighlightColor as they are when Initialize runs,
        // so later changes to those fields do not reach existing child visuals.
        foreach (var b in bone.Children)
        {
            bModel = new BoneAxisVisual(b);
            bModel.PrimaryColor = DefaultColor;
            bModel.SecondaryColor = HighlightColor;
            bModel.Initialize(scene);
            elements.Add(bModel);
        }
    }

    public override string ToString()
    {
        string bName = string.Empty;
        if (bone != null)
            bName += string.Format("[{0}]", bone.Name);
        return base.ToString() + bName;
    }

    public override void Update(Scene scene)
    {
        // The color returned for hit testing is passed to each UpdateTarget call so picking can
        // map drawn pixels back to this bone.
        Vector3 color = scene.RegisterForHitTest(this);
        foreach (var element in elements)
        {
            element.SetTransform(GetTransform());
            // Every element gets the bone transform, but only the mass (when ShowMass), child axis
            // visuals and the sphere get UpdateTarget; joint limits and gizmo do not.
            if (element is SceneMassRenderer && ShowMass)
            {
                element.UpdateTarget(scene, color);
            }
            else if (element is BoneAxisVisual || element is ScaledModelDrawer)
            {
                element.UpdateTarget(scene, color);
            }
        }

        if (ShowCollisions)
        {
            // The one capsule is re-pointed at each collision object in turn, with its transform
            // reset, before each UpdateTarget pass.
            for (int i = 0; i < bone.CollisionObjects.Count; i++)
            {
                capsule.SetTransform(GetTransform());
                capsule.Capsule = bone.CollisionObjects[i];
                capsule.UpdateTarget(scene, color);
            }
        }
    }

    public override void Draw(Scene scene)
    {
        foreach (var element in elements)
        {
            // Selected bones tint elements with SelectedColor and set IsVisible false; otherwise
            // elements are white and visible, with the sphere taking
            // ScaledModelDrawer.highlightColor.
            if (bone.IsSelected)
            {
                element.Tint = SelectedColor;
                element.IsVisible = false;
            }
            else
            {
                element.Tint = Color.White;
                element.IsVisible = true;
                if (element is ScaledModelDrawer)
                {
                    element.Tint = ScaledModelDrawer.highlightColor;
                }
            }

            element.SetTransform(GetTransform());
            if (element is BoneAxisVisual || element is ScaledModelDrawer)
            {
                element.Draw(scene);
            }
            else if (element is CapsuleVisual && ShowCollisions)
            {
                element.Draw(scene);
            }
        }

        // Joint limits and the axis gizmo appear only for a selected bone that has a parent, so a
        // root bone never shows them.
        if (ShowDirection && bone.Parent != null && bone.IsSelected)
        {
            jointLimits.Draw(scene);
            axisGizmo.Draw(scene);
        }

        if (ShowMass)
        {
            massObj.Draw(scene);
        }

        if (ShowCollisions) {
            capsule.SetTransform(GetTransform());
            // Tint is set once before the loop, so every collision capsule of this bone shares it.
            if (bone.IsSelected)
            {
                capsule.Tint = SelectedColor;
            }
            else
            {
                capsule.Tint = Color.White;
            }
            for (int i = 0; i < bone.CollisionObjects.Count; i++)
            {
                capsule.Capsule = bone.CollisionObjects[i];
                capsule.Draw(scene);
            }
        }
    }
}
