/*
 * Keeps five optional text children in values, indexed like ChildNames. The reading constructor
 * fills them by element name, WriteXml writes the set ones in ChildNames order, and equality
 * compares the five slots.
 */
using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Contributor of an asset: text children, each written only when set.
/// </summary>
internal sealed class ProjectInfoXml : XmlDocumentBase
{
	static readonly string[] ChildNames = { "Name", "Comment", "Author", "Company", "Website" };
	/// <summary>
	/// The setters use fixed indexes 0 to 4, so they depend on the order of ChildNames.
	/// </summary>
	readonly string[] values = new string[ChildNames.Length];

	public ProjectInfoXml()
	{
	}

	public ProjectInfoXml(XmlReader reader)
	{
		ExpectElement(reader, StringLookup.LoadString(-1634215792));
		Dictionary<string, Action> handlers = new Dictionary<string, Action>();
		for (int i = 0; i < ChildNames.Length; i++)
		{
			// The copy gives each handler its own index. Capturing i would leave every handler
			// writing values[5], past the end.
			int index = i;
			handlers.Add(ChildNames[i], () => values[index] = reader.ReadElementContentAsString());
		}
		ReadChildElements(reader, handlers);
	}

	public void SetName(string value) { values[0] = value; }
	public void SetComment(string value) { values[1] = value; }
	public void SetAuthor(string value) { values[2] = value; }
	public void SetCompany(string value) { values[3] = value; }
	public void SetWebsite(string value) { values[4] = value; }

	public string GetComments()
	{
		return values[1] ?? string.Empty;
	}

	public override void WriteXml(XmlWriter writer)
	{
		writer.WriteStartElement(StringLookup.LoadString(-1634215792));
		for (int i = 0; i < ChildNames.Length; i++)
		{
			// Unset children are skipped, so a read-back instance also leaves them null and still
			// equals the one written.
			if (values[i] != null)
				writer.WriteElementString(ChildNames[i], values[i]);
		}
		writer.WriteEndElement();
	}

	public override bool Equals(object obj)
	{
		ProjectInfoXml other = obj as ProjectInfoXml;
		return !ReferenceEquals(other, null) && SequenceEquals(other.values, values);
	}

	public override int GetHashCode()
	{
		return GetSequenceHash(values);
	}

	public static bool operator ==(ProjectInfoXml left, ProjectInfoXml right)
	{
		return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
	}

	public static bool operator !=(ProjectInfoXml left, ProjectInfoXml right)
	{
		return !(left == right);
	}
}
