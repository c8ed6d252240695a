/*
 * Holds a document made of sections, markers, shapes, styles, fragments, tokens, links and
 * options, reads it from XML, writes it back, and connects its tokens and fragments to a tree of
 * scene nodes. The XML constructor and WriteXml share constant ids, each turned into an element or
 * attribute name by StringLookup, so both directions use the same names. Rebuild walks a node
 * group in four passes. The first pass fills two lookup dictionaries, and the later passes use
 * them to pose token models, apply clip mappings through styles and shapes, and then call Prepare
 * on the fragment parts they reached. Equality covers only name, description, options, sections
 * and links.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;

sealed class Document : XmlDocumentBase
{
	/// <summary>
	/// Ids passed to StringLookup.LoadString for the element and attribute names. Reading and
	/// writing use the same constants, so changing one changes the XML format in both directions.
	/// </summary>
	private const int ElementNameId = -1634215318;
	private const int NameAttributeId = -1634215249;
	private const int DescriptionAttributeId = -1634215245;
	/// <summary>
	/// The string for this id is put in front of node names in _Joints and token keys in FindToken,
	/// and in front of marker keys in ResolveReference, so prefixed and unprefixed names never
	/// match each other.
	/// </summary>
	private const int KeyPrefixId = -1634215549;
	private const int HeaderElementId = -1634215854;
	private const int SectionsElementId = -1634215291;
	private const int MarkersElementId = -1634215270;
	private const int ShapesElementId = -1634215177;
	private const int StylesElementId = -1634215231;
	private const int FragmentsElementId = -1634215207;
	private const int TokensElementId = -1634212546;
	private const int LinksElementId = -1634212588;
	private const int OptionsElementId = -1634212504;

	private string _Name;
	private string _Description;
	private AssetInfo _Header;
	private NamedValueElement _Options;
	private readonly IList<BoneNode> _Sections =
		new List<BoneNode>();
	private readonly IList<ContentReference> _Fragments =
		new List<ContentReference>();
	private readonly IList<ModelEntry> _Tokens =
		new List<ModelEntry>();
	private readonly IList<ContentEntry> _Markers =
		new List<ContentEntry>();
	/// <summary>
	/// Shapes and Styles are public fields, while the other collections sit behind getters that
	/// return the stored list itself, so callers can change its contents.
	/// </summary>
	public readonly List<BoneSet> Shapes =
		new List<BoneSet>();
	public readonly List<ImageEntry> Styles =
		new List<ImageEntry>();
	private readonly IList<NodeGroup> _Links =
		new List<NodeGroup>();
	/// <summary>
	/// Keyed by the KeyPrefixId string plus the node name. IndexNodes adds to it with
	/// Dictionary.Add, so a repeated name throws.
	/// </summary>
	private Dictionary<string, SceneNode> _Joints =
		new Dictionary<string, SceneNode>();
	/// <summary>
	/// Keyed by the node's tag or, when there is no tag, by its kind. The first node indexed under
	/// a key keeps it.
	/// </summary>
	private Dictionary<string, SceneNode> _Bones =
		new Dictionary<string, SceneNode>();

	/// <summary>
	/// Fills in a default name, description and empty header, which the XML constructor then
	/// overwrites from what it reads.
	/// </summary>
	public Document()
	{
		SetDescription(StringLookup.LoadString(-1634215381));
		SetName(StringLookup.LoadString(-1634215361));
		SetHeader(new AssetInfo());
	}
	/// <summary>
	/// The reader may sit before the root element: non-element nodes are read past until an element
	/// turns up. The constructor throws XmlException if the input ends first, or if the first
	/// element's name is not the document element's name.
	/// </summary>
	public Document(XmlReader reader) : this()
	{
		if (reader == null)
		{
			throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
		}

		while (reader.NodeType != XmlNodeType.Element)
		{
			if (!reader.Read())
			{
				throw new XmlException();
			}
		}
		if (reader.NodeType != XmlNodeType.Element ||
			reader.Name != StringLookup.LoadString(ElementNameId))
		{
			throw new XmlException(string.Format(
				StringLookup.LoadString(-1634215300), StringLookup.LoadString(ElementNameId)));
		}
		// Name and description are read before the empty-element check, so an empty root still
		// gets both from its attributes, while the other collections stay as the default
		// constructor left them.
		SetName(ReadStringAttribute(reader, StringLookup.LoadString(NameAttributeId), false));
		SetDescription(ReadStringAttribute(reader, StringLookup.LoadString(DescriptionAttributeId), false));
		if (reader.IsEmptyElement) { return; }
		// Maps each child element name to the action that reads it. Every lambda captures the same
		// reader, so each reader must consume its own element and leave the reader where
		// ReadChildElements expects it.
		var deferredActionMap = new Dictionary<string, Action>();

		deferredActionMap.Add(StringLookup.LoadString(HeaderElementId), () => SetHeader(new AssetInfo(reader)));
		deferredActionMap.Add(StringLookup.LoadString(SectionsElementId), () => ReadSections(reader));
		deferredActionMap.Add(StringLookup.LoadString(MarkersElementId), () => ReadMarkers(reader));
		deferredActionMap.Add(StringLookup.LoadString(ShapesElementId), () => ReadShapes(reader));
		deferredActionMap.Add(StringLookup.LoadString(StylesElementId), () => ReadStyles(reader));
		deferredActionMap.Add(StringLookup.LoadString(FragmentsElementId), () => ReadFragments(reader));
		deferredActionMap.Add(StringLookup.LoadString(TokensElementId), () => ReadTokens(reader));
		deferredActionMap.Add(StringLookup.LoadString(LinksElementId), () => ReadLinks(reader));
		deferredActionMap.Add(StringLookup.LoadString(OptionsElementId), () => ReadOptions(reader));

		ReadChildElements(reader, deferredActionMap);

		reader.Skip();
	}
	/// <summary>
	/// The order of the passes matters: IndexNodes must run first because LinkTokens resolves nodes
	/// and skeleton joints through _Joints and _Bones. The dictionaries are never cleared, so
	/// running Rebuild again over nodes whose names are already indexed makes IndexNodes throw.
	/// </summary>
	public void Rebuild(NodeGroup group)
	{
		IndexNodes(group.GetItems());
		LinkTokens(group.GetItems());
		BindTokens(group.GetItems());
		ClearBindings(group.GetItems());
	}
	/// <summary>
	/// For each attribute entry on each node, recursively. When the entry has items, each item's
	/// text names a target node in _Joints; when it has none, the token is linked to the node that
	/// owns the entry.
	/// </summary>
	private void LinkTokens(IList<SceneNode> nodes)
	{
		foreach (SceneNode node in nodes)
		{
			foreach (SpriteEntry entry in node.Attributes)
			{
				if (entry.Items.Count > 0)
				{
					foreach (TextValue item in entry.Items)
					{
						ModelEntry token = FindToken(entry.GetName());
						SceneNode target = FindNode(item.GetText());
						LinkToken(token, target);
					}
				}
				else
				{
					ModelEntry token = FindToken(entry.GetName());
					LinkToken(token, node);
				}
			}
			LinkTokens(node.GetChildren());
		}
	}
	/// <summary>
	/// Binds the fragment of each attribute entry's token with the entry's target settings. When
	/// the entry has items, the same binding is repeated once per item, since the item itself is
	/// not read. Each clip annotation then binds the fragment whose label matches the clip's
	/// category.
	/// </summary>
	private void BindTokens(IList<SceneNode> nodes)
	{
		foreach (SceneNode node in nodes)
		{
			foreach (SpriteEntry entry in node.Attributes)
			{
				if (entry.Items.Count > 0)
				{
					foreach (TextValue item in entry.Items)
					{
						ModelEntry token = FindToken(entry.GetName());
						BindToken(token, entry.GetTarget());
					}
				}
				else
				{
					ModelEntry token = FindToken(entry.GetName());
					BindToken(token, entry.GetTarget());
				}
			}
			foreach (ClipDocument clip in node.Annotations)
			{
				ContentReference fragment = ContentReference.FindByLabel(_Fragments, clip.GetCategory());
				BindFragment(fragment, clip.GetSettings());
			}
			BindTokens(node.GetChildren());
		}
	}
	/// <summary>
	/// Uses the dictionary indexer, so a name not indexed by IndexNodes throws KeyNotFoundException
	/// rather than returning null. The name must already carry the KeyPrefixId string.
	/// </summary>
	public SceneNode FindNode(string name)
	{
		return _Joints[name];
	}
	/// <summary>
	/// Linear search: a token matches when name equals the KeyPrefixId string followed by the
	/// token's key. For prefix P and key K, only the name "PK" matches. Returns null when nothing
	/// matches.
	/// </summary>
	public ModelEntry FindToken(string name)
	{
		foreach (ModelEntry token in GetTokens())
		{
			if (name == StringLookup.LoadString(KeyPrefixId) + token.GetKey())
			{
				return token;
			}
		}
		return null;
	}
	/// <summary>
	/// Only acts when the model has a fragment whose label equals the model name. JointNames take
	/// precedence: they are resolved through _Joints, and BoneNames through _Bones only when
	/// JointNames is null. Joints must hold at least as many slots as names. Once the skeleton is
	/// filled, the root transform is taken from node, each fragment part is posed from the model,
	/// and RaiseChanged fires once per part.
	/// </summary>
	public void LinkToken(ModelEntry token, SceneNode node)
	{
		if (token.Model != null)
		{
			ContentReference fragment = ContentReference.FindByLabel(GetFragments(), token.Model.GetName());
			if (fragment != null)
			{
				if (token.Model.Skeleton.JointNames != null)
				{
					for (int index = 0; index < token.Model.Skeleton.JointNames.Length; index++)
					{
						token.Model.Skeleton.Joints[index] = _Joints[token.Model.Skeleton.JointNames[index]];
					}
				}
				else if (token.Model.Skeleton.BoneNames != null)
				{
					for (int index = 0; index < token.Model.Skeleton.BoneNames.Length; index++)
					{
						token.Model.Skeleton.Joints[index] = _Bones[token.Model.Skeleton.BoneNames[index]];
					}
				}
				token.Model.ApplyRootTransform(node);
				foreach (ItemBase item in fragment.Parts.GetItems())
				{
					item.ApplyPose(token.Model);
					RaiseChanged();
				}
			}
		}
	}
	public void BindToken(ModelEntry token, ClipSettings settings)
	{
		if (token.Model != null)
		{
			ContentReference fragment = ContentReference.FindByLabel(GetFragments(), token.Model.GetName());
			if (fragment != null)
			{
				BindFragment(fragment, settings);
			}
		}
	}
	/// <summary>
	/// A null fragment is ignored; otherwise each part gets the settings' mappings.
	/// </summary>
	public void BindFragment(ContentReference fragment, ClipSettings settings)
	{
		if (fragment != null)
		{
			foreach (ItemBase item in fragment.Parts.GetItems())
			{
				ApplyMappings(item, settings);
			}
		}
	}
	/// <summary>
	/// Each mapping whose description equals the item's tag sets item.Root, so when several match,
	/// the last one wins. Root can become null if ResolveReference finds no style.
	/// </summary>
	public void ApplyMappings(ItemBase item, ClipSettings settings)
	{
		if (settings != null)
		{
			foreach (MetadataEntry entry in settings.Mappings)
			{
				if (item.GetTag() == entry.GetDescription())
				{
					item.Root = ResolveReference(entry.GetCategory());
				}
			}
		}
	}
	/// <summary>
	/// Finds the style by name, then the shape named by the style's data value, and updates the
	/// style once for each bone group whose source has target content. Groups without a source or
	/// content are skipped, and a later group's texture or tint overwrites an earlier one. The
	/// style is returned even when it is null or unchanged.
	/// </summary>
	public ImageEntry ResolveReference(string name)
	{
		ImageEntry style = ImageEntry.FindByName(Styles, name);
		if (style != null && style.GetData() != null)
		{
			BoneSet shape = BoneSet.FindByName(Shapes, style.GetData().GetValue());
			if (shape != null)
			{
				foreach (NamedGroup group in shape.Bones)
				{
					ConfigEntry source = group.GetSource();
					if (source == null)
					{
						continue;
					}
					if (source.GetTarget() == null || source.GetTarget().GetContent() == null)
					{
						continue;
					}
					CalibrationPair content = source.GetTarget().GetContent();
					if (content.GetPrimaryEntry() != null)
					{
						// The primary entry's text is first tried directly as a marker key. If no
						// marker matches, it is resolved indirectly: the group item named by the
						// text gives a calibration config naming a second item, and that item's
						// filter payload name is used as the marker key.
						string key = content.GetPrimaryEntry().Text();
						ContentEntry marker = ContentEntry.FindByKey(_Markers, StringLookup.LoadString(KeyPrefixId) + key);
						if (marker != null)
						{
							AssignLabel(style, marker);
							continue;
						}
						DocumentReference reference = group.FindItemByName(key);
						if (reference != null && reference.GetCalibration() != null && reference.GetCalibration().Config() != null)
						{
							string targetName = reference.GetCalibration().Config().GetText();
							DocumentReference target = group.FindItemByName(targetName);
							if (target != null && target.GetFilter() != null && target.GetFilter().GetPayload() != null)
							{
								AssignLabel(style, ContentEntry.FindByKey(_Markers, StringLookup.LoadString(KeyPrefixId) + target.GetFilter().GetPayload().GetName()));
							}
						}
					}
					else if (content.GetSecondaryEntry() != null)
					{
						AssignColor(style, content.GetSecondaryEntry().Color);
					}
				}
			}
		}
		return style;
	}
	/// <summary>
	/// A null marker leaves the style's texture as it was.
	/// </summary>
	public void AssignLabel(ImageEntry style, ContentEntry marker)
	{
		if (marker != null)
		{
			style.Texture = marker.Texture;
		}
	}
	public void AssignColor(ImageEntry style, Vector4 color)
	{
		style.Tint = color;
	}
	/// <summary>
	/// Depth-first, so parents are indexed before their children.
	/// </summary>
	private void IndexNodes(IList<SceneNode> nodes)
	{
		foreach (SceneNode node in nodes)
		{
			if (node.GetName() != null)
			{
				_Joints.Add(StringLookup.LoadString(KeyPrefixId) + node.GetName(), node);
			}
			if (node.GetTag() != null)
			{
				if (!_Bones.ContainsKey(node.GetTag()))
				{
					_Bones.Add(node.GetTag(), node);
				}
			}
			else if (node.GetKind() != null && !_Bones.ContainsKey(node.GetKind()))
			{
				_Bones.Add(node.GetKind(), node);
			}
			IndexNodes(node.GetChildren());
		}
	}
	/// <summary>
	/// Mirrors BindTokens' traversal, but calls Prepare on the fragments instead of applying
	/// mappings.
	/// </summary>
	public void ClearBindings(IList<SceneNode> nodes)
	{
		foreach (SceneNode node in nodes)
		{
			foreach (SpriteEntry entry in node.Attributes)
			{
				if (entry.Items.Count > 0)
				{
					foreach (TextValue item in entry.Items)
					{
						ModelEntry token = FindToken(entry.GetName());
						ResetToken(token);
					}
				}
				else
				{
					ModelEntry token = FindToken(entry.GetName());
					ResetToken(token);
				}
			}
			foreach (ClipDocument clip in node.Annotations)
			{
				ContentReference fragment = ContentReference.FindByLabel(_Fragments, clip.GetCategory());
				ResetFragment(fragment);
			}
			ClearBindings(node.GetChildren());
		}
	}
	/// <summary>
	/// RaiseChanged fires once per part, so a fragment with no parts raises nothing.
	/// </summary>
	private void ResetFragment(ContentReference fragment)
	{
		if (fragment != null)
		{
			foreach (ItemBase item in fragment.Parts.GetItems())
			{
				item.Prepare();
				RaiseChanged();
			}
		}
	}
	private void ResetToken(ModelEntry token)
	{
		if (token.Model != null)
		{
			ContentReference fragment = ContentReference.FindByLabel(GetFragments(), token.Model.GetName());
			ResetFragment(fragment);
		}
	}
	/// <summary>
	/// The writer must still be in its Start state, because a processing instruction is written
	/// ahead of the root element.
	/// </summary>
	public override void WriteXml(XmlWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
		}
		if (writer.WriteState != WriteState.Start)
		{
			throw new ArgumentException(StringLookup.LoadString(-1634212484));
		}
		writer.WriteProcessingInstruction(StringLookup.LoadString(-1634212417), StringLookup.LoadString(-1634212475));
		writer.WriteStartElement(StringLookup.LoadString(ElementNameId));
		WriteStringAttribute(writer, StringLookup.LoadString(NameAttributeId), GetName());
		WriteStringAttribute(writer, StringLookup.LoadString(DescriptionAttributeId), GetDescription());
		GetHeader().WriteXml(writer);
		// Collections are written in the same order the constructor's map lists them.
		WriteObjects(writer, GetSections(), StringLookup.LoadString(SectionsElementId));
		WriteObjects(writer, GetMarkers(), StringLookup.LoadString(MarkersElementId));
		WriteObjects(writer, Shapes, StringLookup.LoadString(ShapesElementId));
		WriteObjects(writer, Styles, StringLookup.LoadString(StylesElementId));
		WriteObjects(writer, GetFragments(), StringLookup.LoadString(FragmentsElementId));
		WriteObjects(writer, GetTokens(), StringLookup.LoadString(TokensElementId));
		WriteObjects(writer, GetLinks(), StringLookup.LoadString(LinksElementId));
		// The options element is always written, and is left empty when no options are set.
		writer.WriteStartElement(StringLookup.LoadString(OptionsElementId));
		if (GetOptions() != null)
		{
			GetOptions().WriteXml(writer);
		}
		writer.WriteEndElement();
		writer.WriteEndElement();
	}
	public string GetName()
	{
		return _Name;
	}
	public void SetName(string value)
	{
		_Name = value;
	}
	public string GetDescription()
	{
		return _Description;
	}
	public void SetDescription(string value)
	{
		_Description = value;
	}
	public AssetInfo GetHeader()
	{
		return _Header;
	}
	public void SetHeader(AssetInfo value)
	{
		_Header = value;
	}
	public IList<BoneNode> GetSections()
	{
		return _Sections;
	}
	public IList<ContentReference> GetFragments()
	{
		return _Fragments;
	}
	public IList<ModelEntry> GetTokens()
	{
		return _Tokens;
	}
	public IList<ContentEntry> GetMarkers()
	{
		return _Markers;
	}
	public IList<NodeGroup> GetLinks()
	{
		return _Links;
	}
	public NamedValueElement GetOptions()
	{
		return _Options;
	}
	public void SetOptions(NamedValueElement value)
	{
		_Options = value;
	}
	/// <summary>
	/// Each Read* helper gives ReadChildElements a one-entry map, so only the single named child
	/// element adds an item to its collection.
	/// </summary>
	private void ReadSections(XmlReader reader)
	{
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ StringLookup.LoadString(-1634215911), () => GetSections().Add(new BoneNode(reader)) }
		});
	}
	private void ReadMarkers(XmlReader reader)
	{
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ StringLookup.LoadString(-1634212370), () => GetMarkers().Add(new ContentEntry(reader)) }
		});
	}
	private void ReadShapes(XmlReader reader)
	{
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ StringLookup.LoadString(-1634212366), () => Shapes.Add(new BoneSet(reader)) }
		});
	}
	private void ReadStyles(XmlReader reader)
	{
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ StringLookup.LoadString(-1634212409), () => Styles.Add(new ImageEntry(reader)) }
		});
	}
	private void ReadFragments(XmlReader reader)
	{
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ StringLookup.LoadString(-1634212394), () => GetFragments().Add(new ContentReference(reader)) }
		});
	}
	private void ReadTokens(XmlReader reader)
	{
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ StringLookup.LoadString(-1634215011), () => GetTokens().Add(new ModelEntry(reader)) }
		});
	}
	private void ReadLinks(XmlReader reader)
	{
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ StringLookup.LoadString(-1634212391), () => GetLinks().Add(new NodeGroup(reader)) }
		});
	}
	private void ReadOptions(XmlReader reader)
	{
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ StringLookup.LoadString(-1634212812), () =>
				{
					// A second options child throws XmlException with the element name in the
					// message, so at most one is kept.
					if (GetOptions() != null)
					{
						throw new XmlException(string.Format(
							StringLookup.LoadString(-1634214955), reader.Name));
					}
					SetOptions(new NamedValueElement(reader));
				}
			}
		});
	}
	/// <summary>
	/// Name, description and options are compared with ==, and sections and links by sequence.
	/// Markers, shapes, styles, fragments, tokens and header take no part.
	/// </summary>
	public override bool Equals(object obj)
	{
		Document other = obj as Document;
		if (object.ReferenceEquals(other, null))
		{
			return false;
		}
		return
			other.GetDescription() == GetDescription() &&
			other.GetName() == GetName() &&
			other.GetOptions() == GetOptions() &&
			SequenceEquals(other.GetSections(), GetSections()) &&
			SequenceEquals(other.GetLinks(), GetLinks());
	}
	/// <summary>
	/// XORs hashes of the same fields Equals compares, with null name, description or options
	/// hashed as empty string or 0.
	/// </summary>
	public override int GetHashCode()
	{
		return
			(GetDescription() ?? string.Empty).GetHashCode() ^
			(GetName() ?? string.Empty).GetHashCode() ^
			(GetOptions() == null ? 0 : GetOptions().GetHashCode()) ^
			GetSequenceHash(GetSections()) ^
			GetSequenceHash(GetLinks());
	}
	/// <summary>
	/// Two nulls are equal, and a null on the left is never equal to a non-null on the right.
	/// Otherwise this defers to Equals.
	/// </summary>
	public static bool operator ==(Document left, Document right)
	{
		if (object.ReferenceEquals(left, null))
		{
			return object.ReferenceEquals(right, null);
		}
		return left.Equals(right);
	}
	public static bool operator !=(Document left, Document right)
	{
		return !(left == right);
	}
}
