/*
 * Represents one node of a bone hierarchy, read from and written to a "MultiResolutionBone" XML
 * element. Each node keeps an ordered list of transform elements, folded into a single local
 * matrix as each one is added, along with child nodes, attributes and annotations. The reading
 * constructor sends each child element to a handler by its name, links the children back to this
 * node, and adds a default element if none was read. World and absolute transforms multiply the
 * local matrix by the parent's result recursively up to the root. An absolute transform can be
 * pinned with a cached value, and equality compares the nodes' structure.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using XnaVector3 = Microsoft.Xna.Framework.Vector3;
using XnaMatrix = Microsoft.Xna.Framework.Matrix;
using XnaQuaternion = Microsoft.Xna.Framework.Quaternion;

internal sealed class SceneNode : XmlDocumentBase
{

    #region Fields

    /// <summary>
    /// Null on a root; the reading constructor sets it for children, and the world, absolute and
    /// relative transforms recurse through it.
    /// </summary>
    public SceneNode Parent;

    /// <summary>
    /// Once set, GetAbsoluteTransform returns this for the node, and any descendant that recurses
    /// up to it uses it too.
    /// </summary>
    private SettingsXmlWriter cachedTransform;

    private string name;

    private string kind;

    private string tag;

    private string label;

    /// <summary>
    /// Holds the product of all elements in the order they were added.
    /// </summary>
    private SettingsXmlWriter localTransform = new SettingsXmlWriter();

    private readonly IList<MatrixNode> elements = new List<MatrixNode>();

    private readonly IList<SceneNode> children = new List<SceneNode>();

    public List<SpriteEntry> Attributes = new List<SpriteEntry>();

    public List<ClipDocument> Annotations = new List<ClipDocument>();
    #endregion

    #region Constructors
    public SceneNode()
    {
    }

    /// <summary>
    /// Throws ArgumentNullException on a null reader; ExpectElement checks that the reader is at
    /// the expected element.
    /// </summary>
    public SceneNode(XmlReader reader)
    {
        this.localTransform = new SettingsXmlWriter();
        this.elements = new List<MatrixNode>();
        this.children = new List<SceneNode>();
        this.Attributes = new List<SpriteEntry>();
        this.Annotations = new List<ClipDocument>();

        if (reader == null)
            throw new ArgumentNullException("reader");
        ExpectElement(reader, "MultiResolutionBone");

        this.SetName(ReadStringAttribute(reader, "Name", false));
        this.SetKind(ReadStringAttribute(reader, "ModelName", false));
        this.SetTag(ReadStringAttribute(reader, "DefinitionName", false));
        this.SetLabel(ReadStringAttribute(reader, StringLookup.LoadString(-1634215474), false));

        // Every handler reads from the same reader. A nested "MultiResolutionBone" builds a child
        // recursively, and the transform handlers go through AddElement, so the elements are
        // composed in document order.
        var handlers =
                    new Dictionary<string, Action>() {
                        {StringLookup.LoadString(-1634212191), () =>
                                this.OnReadMatrixTransform(reader)},
                        {StringLookup.LoadString(-1634213512), () =>
                                this.OnReadAxisRotation(reader)},
                        {StringLookup.LoadString(-1634213555), () =>
                                this.OnReadTranslation(reader)},
                        {StringLookup.LoadString(-1634217651), () =>
                                this.OnReadScaleTransform(reader)},
                        {StringLookup.LoadString(-1634211888), () =>
                                this.Attributes.Add(new SpriteEntry(reader))},
                        {StringLookup.LoadString(-1634212327), () =>
                                this.Annotations.Add(new ClipDocument(reader))},
                        {"MultiResolutionBone", () =>
                                this.GetChildren().Add(new SceneNode(reader))}
                    };
        ReadChildElements(reader, handlers);



        // Children are built before their parent object is complete, and their constructor has no
        // parent argument, so the links are set here.
        foreach (SceneNode child in this.GetChildren())
        {
            child.Parent = this;
        }

        {
            // After reading, every node has at least one element. The parameterless constructor
            // doesn't add this default.
            if (this.GetElementCount() == 0)
            {
                SettingsXmlWriter transform = new SettingsXmlWriter();
                transform.SetLabel(StringLookup.LoadString(-1634213539));
                this.AddElement(transform);
            }
        }

    }
    #endregion

    #region Methods
    private void OnReadMatrixTransform(XmlReader reader)
    {
        SettingsXmlWriter transform = new SettingsXmlWriter(reader);
        this.AddElement(transform);
    }

    private void OnReadScaleTransform(XmlReader reader)
    {
        ScaleTransform transform = new ScaleTransform(reader);
        this.AddElement(transform);
    }

    private void OnReadAxisRotation(XmlReader reader)
    {
        AxisRotation rotation = new AxisRotation(reader);
        this.AddElement(rotation);
    }

    private void OnReadTranslation(XmlReader reader)
    {
        TranslationNode translation = new TranslationNode(reader);
        this.AddElement(translation);
    }

    /// <summary>
    /// The new element's matrix is multiplied in on the left. With XNA's row vectors, elements A
    /// then B give B × A, so the newest element is applied to points first.
    /// </summary>
    public void AddElement(MatrixNode element)
    {
        this.elements.Add(element);
        this.localTransform.SetMatrix(element.GetMatrix() * this.localTransform.GetStoredMatrix());
    }

    /// <summary>
    /// The composed local transform goes back to the identity with the list, so elements added
    /// after this compose from the start.
    /// </summary>
    public void ClearElements()
    {
        this.elements.Clear();
        this.localTransform.SetMatrix(XnaMatrix.Identity);
    }

    /// <summary>
    /// Writes elements, children, attributes and annotations in that order; tag is written as
    /// "DefinitionName" and read back from it.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
        if ((writer == null))
        {
            throw new ArgumentNullException("writer");
        }
        writer.WriteStartElement("MultiResolutionBone");
        {
            WriteStringAttribute(writer, "Name", this.GetName());
            WriteStringAttribute(writer, "ModelName", this.GetKind());
            WriteStringAttribute(writer, "DefinitionName", this.GetTag());
            WriteStringAttribute(writer, StringLookup.LoadString(-1634215474), this.GetLabel());

            WriteObjects(writer, this.elements, null);
            WriteObjects(writer, this.GetChildren(), null);
            WriteObjects(writer, this.Attributes, null);
            WriteObjects(writer, this.Annotations, null);

            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Ignores cachedTransform, so it can differ from GetAbsoluteTransform once a cache is set
    /// anywhere on the path to the root.
    /// </summary>
    public XnaMatrix GetWorldMatrix()
    {
        if (this.Parent == null)
        {
            return this.localTransform.GetStoredMatrix();
        }
        return this.localTransform.GetStoredMatrix() * this.Parent.GetWorldMatrix();
    }

    /// <summary>
    /// Uses only the rotation parts, and puts the parent operand first, unlike the matrix order in
    /// GetWorldMatrix.
    /// </summary>
    public XnaQuaternion GetWorldRotation()
    {
        if (this.Parent == null)
        {
            return this.localTransform.GetRotation();
        }
        return this.Parent.GetWorldRotation() * this.localTransform.GetRotation();
    }

    public string GetName()
    {
        return this.name;
    }

    public void SetName(string value)
    {
        this.name = value;
    }

    public string GetKind()
    {
        return this.kind;
    }

    public void SetKind(string value)
    {
        this.kind = value;
    }

    public string GetTag()
    {
        return this.tag;
    }

    public void SetTag(string value)
    {
        this.tag = value;
    }

    public string GetLabel()
    {
        return this.label;
    }

    public void SetLabel(string value)
    {
        this.label = value;
    }

    /// <summary>
    /// Without a cache, this builds a new object on each call and stores nothing, so deep chains
    /// recompute every ancestor on each call.
    /// </summary>
    public SettingsXmlWriter GetAbsoluteTransform()
    {
        if (this.cachedTransform != null)
        {
            return this.cachedTransform;
        }
        SettingsXmlWriter result = new SettingsXmlWriter();
        if (this.Parent != null)
        {
            result.SetMatrix(this.GetLocalMatrix() * this.Parent.GetAbsoluteTransform().GetStoredMatrix());
        }
        else
        {
            result.SetMatrix(this.GetLocalMatrix());
        }
        return result;
    }

    /// <summary>
    /// After this call, this node's absolute transform no longer follows its elements or its
    /// parent.
    /// </summary>
    public void SetCachedTransform(XnaMatrix absoluteTransform)
    {
        this.cachedTransform = new SettingsXmlWriter();
        this.cachedTransform.SetMatrix(absoluteTransform);
    }

    /// <summary>
    /// Without caches this equals the local matrix up to rounding. With a cache on this node or its
    /// parent, it is the pinned absolute transform expressed relative to the parent's. A root
    /// returns its absolute transform object itself.
    /// </summary>
    public SettingsXmlWriter GetRelativeTransform()
    {
        if (this.Parent == null)
        {
            return this.GetAbsoluteTransform();
        }
        SettingsXmlWriter result = new SettingsXmlWriter();
        result.SetMatrix(this.GetAbsoluteTransform().GetStoredMatrix() * XnaMatrix.Invert(this.Parent.GetAbsoluteTransform().GetStoredMatrix()));
        return result;
    }

    public XnaMatrix GetLocalMatrix()
    {
        return this.localTransform.GetStoredMatrix();
    }

    public XnaVector3 GetLocalPosition()
    {
        return this.localTransform.GetTranslation();
    }

    public XnaQuaternion GetLocalRotation()
    {
        return this.localTransform.GetRotation();
    }

    public XnaVector3 GetLocalScale()
    {
        return this.localTransform.GetScale();
    }

    public int GetElementCount()
    {
        return this.elements.Count;
    }

    public MatrixNode GetElementAt(int index)
    {
        return this.elements[index];
    }

    /// <summary>
    /// Returns the first element whose label matches by ordinal string equality, or null if none
    /// matches.
    /// </summary>
    public MatrixNode FindElement(string elementLabel)
    {
        for (int i = 0; i < this.elements.Count; i++)
        {
            if (this.elements[i].GetLabel() == elementLabel)
            {
                return this.elements[i];
            }
        }
        return null;
    }

    public IList<SceneNode> GetChildren()
    {
        return this.children;
    }

    /// <summary>
    /// Counts direct children whose label equals a string looked up at run time; grandchildren are
    /// not counted.
    /// </summary>
    public int CountMatchingChildren()
    {
        int count = 0;
        foreach (SceneNode child in this.GetChildren())
        {
            if (child.GetLabel() == StringLookup.LoadString(-1634213894))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Tag, Parent and cachedTransform take no part in equality, so nodes differing only in those
    /// compare equal.
    /// </summary>
    public override bool Equals(object obj)
    {
        SceneNode other = obj as SceneNode;

        if (ReferenceEquals(other, null))
        {
            return false;
        }
        return other.GetName() == this.GetName() && other.GetKind() == this.GetKind() && other.GetLabel() == this.GetLabel() && SequenceEquals(other.Attributes, this.Attributes) && SequenceEquals(other.Annotations, this.Annotations) && SequenceEquals(other.elements, this.elements) && SequenceEquals(other.GetChildren(), this.GetChildren());
    }

    /// <summary>
    /// Null strings hash as empty, and the fields used match those compared in Equals, so equal
    /// nodes get equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        return (this.GetName() ?? string.Empty).GetHashCode() ^ (this.GetKind() ?? string.Empty).GetHashCode() ^ (this.GetLabel() ?? string.Empty).GetHashCode() ^ GetSequenceHash(this.Attributes) ^ GetSequenceHash(this.Annotations) ^ GetSequenceHash(this.elements) ^ GetSequenceHash(this.GetChildren());
    }

    /// <summary>
    /// Two nulls are equal. A non-null node never equals null, because the as-cast in Equals yields
    /// null.
    /// </summary>
    public static bool operator ==(SceneNode a, SceneNode b)
    {
        if (ReferenceEquals(a, null))
        {
            return ReferenceEquals(b, null);
        }
        return a.Equals(b);
    }

    public static bool operator !=(SceneNode a, SceneNode b)
    {
        return !(a == b);
    }
    #endregion
}
