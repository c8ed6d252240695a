/*
 * Scene component driving two skinned character renderers, one built from the primary mesh names
 * and one from the secondary mesh names. Each setter pushes its value to both renderers, while
 * each getter reads only the realtime one. Initialize must run first: it creates both renderers
 * and a default appearance seeded from the realtime renderer's colour layers and character, and
 * keeps a clone of that appearance as the snapshot. Draw hands the character's current pose to
 * RenderPose, which draws it as a one-frame batch.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;

public sealed class SkinMesh : SceneComponent
{
    private SkinnedCharacterRenderer m_realtimeActor;
    private SkinnedCharacterRenderer m_historyActor;
    private GraphicsDevice m_graphicsDevice;
    public Character3D Character;
    private ActorAppearance m_appearance;
    private int m_secondaryRenderPass;
    private ActorAppearance m_appearanceSnapshot;

    public ActorAppearance GetAppearance()
    {
        return m_appearance;
    }

    /// <summary>
    /// Stores the appearance and pushes it at once to both renderers through ApplyAppearance.
    /// </summary>
    public void SetAppearance(ActorAppearance appearance)
    {
        m_appearance = appearance;
        ApplyAppearance();
    }

    public ActorAppearance GetAppearanceSnapshot()
    {
        return m_appearanceSnapshot;
    }

    protected void SetAppearanceSnapshot(ActorAppearance appearance)
    {
        m_appearanceSnapshot = appearance;
    }

    /// <summary>
    /// Each renderer applies the appearance and then runs its shadow pass; before Initialize, both
    /// renderer fields are null.
    /// </summary>
    public void ApplyAppearance()
    {
        m_realtimeActor.ApplyAppearance(m_appearance);
        m_realtimeActor.RenderShadowPass();
        m_historyActor.ApplyAppearance(m_appearance);
        m_historyActor.RenderShadowPass();
    }

    /// <summary>
    /// This getter and the ones below read from the realtime renderer only; the matching setters
    /// write to both renderers.
    /// </summary>
    public bool IsRendering()
    {
        return m_realtimeActor.GetHighlighted();
    }

    public void SetRendering(bool value)
    {
        m_realtimeActor.SetHighlighted(value);
        m_historyActor.SetHighlighted(value);
    }

    public bool IsCastingShadow()
    {
        return m_realtimeActor.GetOutlined();
    }

    public void SetCastingShadow(bool value)
    {
        m_realtimeActor.SetOutlined(value);
        m_historyActor.SetOutlined(value);
    }

    public bool IsReflective()
    {
        return m_realtimeActor.GetDepthOnly();
    }

    public void SetReflective(bool value)
    {
        m_realtimeActor.SetDepthOnly(value);
        m_historyActor.SetDepthOnly(value);
    }

    public override float GetAlpha()
    {
        return m_realtimeActor.GetAlpha();
    }

    public override void SetAlpha(float value)
    {
        m_realtimeActor.SetAlpha(value);
        m_historyActor.SetAlpha(value);
    }

    public Texture2D GetTexture()
    {
        return m_realtimeActor.GetBackgroundTexture();
    }

    public void SetTexture(Texture2D texture)
    {
        m_realtimeActor.SetBackgroundTexture(texture);
        m_historyActor.SetBackgroundTexture(texture);
    }

    public Texture2D GetMaskTexture()
    {
        return m_realtimeActor.GetForegroundTexture();
    }

    public void SetMaskTexture(Texture2D texture)
    {
        m_realtimeActor.SetForegroundTexture(texture);
        m_historyActor.SetForegroundTexture(texture);
    }

    public int GetSecondaryRenderPass()
    {
        return m_secondaryRenderPass;
    }

    /// <summary>
    /// Any value above zero makes RenderPose draw with the history renderer instead of the realtime
    /// one.
    /// </summary>
    public void SetSecondaryRenderPass(int value)
    {
        m_secondaryRenderPass = value;
    }

    public override void Initialize(Scene scene)
    {
        SetTransform(Matrix.Identity);
        m_graphicsDevice = scene.GraphicsDevice;
        m_realtimeActor = new SkinnedCharacterRenderer(null, 1, 1, scene.Content, 1, ModelSkinner.PrimaryMeshNames);
        m_historyActor = new SkinnedCharacterRenderer(null, 1, 1, scene.Content, 1, ModelSkinner.SecondaryMeshNames);
        // Character comes from the realtime renderer and must be set before its Height and Mass
        // are read below.
        Character = m_realtimeActor.character;
        m_appearance = new ActorAppearance();
        // The layers map to body parts out of numeric order: 0 hands, 1 head, 2 shirt, 3 pants, 4
        // shoes, 5 hair, 6 arms.
        GetAppearance().HandsColor = m_realtimeActor.AppearanceColors.layer0.ResolveColor();
        GetAppearance().HeadColor = m_realtimeActor.AppearanceColors.layer1.ResolveColor();
        GetAppearance().PantsColor = m_realtimeActor.AppearanceColors.layer3.ResolveColor();
        GetAppearance().ShirtColor = m_realtimeActor.AppearanceColors.layer2.ResolveColor();
        GetAppearance().ShoesColor = m_realtimeActor.AppearanceColors.layer4.ResolveColor();
        GetAppearance().HairColor = m_realtimeActor.AppearanceColors.layer5.ResolveColor();
        GetAppearance().ArmsColor = m_realtimeActor.AppearanceColors.layer6.ResolveColor();
        GetAppearance().Height = Character.Height;
        GetAppearance().Weight = Character.Mass;
        GetAppearance().ClothingModel = ClothingModel.LongSleeveShirt;
        // The snapshot is taken only after every default has been filled in.
        SetAppearanceSnapshot(GetAppearance().Clone());
    }

    public override void Update(Scene scene)
    {
    }

    public override void Draw(Scene scene)
    {
        // The pose always comes from the realtime renderer's character, even when the history
        // renderer draws it.
        this.RenderPose(scene, Character.CurrentPose);
    }

    public void RenderPose(Scene scene, Pose3D pose3d)
    {
        //1. Emulate multiple frame data interface to create a new frame
        AnimationFrame[] frames = new AnimationFrame[1];
        frames[0] = new AnimationFrame();
        frames[0].pose = pose3d;

        //2. Choose which actor to render
        SkinnedCharacterRenderer actor = m_secondaryRenderPass > 0 ? m_historyActor : m_realtimeActor;
        // Light settings go only to the renderer chosen for this draw.
        var lightPosition = scene.Light.Position;
        var ambientLight = scene.Light.AmbientLightIntencity;
        actor.SetLightPosition(lightPosition);
        actor.SetAmbientLight(ambientLight);

        // Alpha blending is read before ApplyPoses and written back afterwards, so the draw uses
        // the blend setting in force when RenderPose was called.
        bool alphaBlendEnable = scene.GraphicsDevice.RenderState.AlphaBlendEnable;
        actor.ApplyPoses(frames);

        //3. Restore some previous state and set clean state
        scene.GraphicsDevice.Viewport = scene.DefaultViewport;
        scene.GraphicsDevice.DepthStencilBuffer = scene.DepthStencilBuffer;

        // Depth testing and writing, counter-clockwise culling and multisampling are forced for
        // every draw, whatever state earlier passes left behind.
        scene.GraphicsDevice.RenderState.AlphaBlendEnable = alphaBlendEnable;
        scene.GraphicsDevice.RenderState.DepthBufferEnable = true;
        scene.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        scene.GraphicsDevice.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
        scene.GraphicsDevice.RenderState.MultiSampleAntiAlias = true;

        //4. Set camera parameters and draw
        actor.SetCamera(scene.View, scene.Projection, scene.DefaultCamera.Position, scene.DefaultCamera.Direction);
        // Draws instance 0, the single frame built above, with the camera set on the line before,
        // then closes the pass.
        actor.DrawInstances(0, 1);
        actor.EndPass();
    }

    public void UpdateTransforms(Matrix view, Matrix proj, Pose3D pose3d)
    {
    }

    public void Reset()
    {
    }

    public void UpdateBoneTransforms(Matrix view, Matrix proj, Matrix[] absolutePoses)
    {
    }

    public void Release()
    {
    }
}
