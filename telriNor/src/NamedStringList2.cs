/*
 * Immutable named list of strings that round-trips through an XML "List" element. The element
 * carries "tag" and "count" attributes, with the items written as its text. Equality and hashing
 * compare the name and the item sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

internal sealed class NamedStringList2 : XmlDocumentBase {
  private readonly IList<string> items;
  private readonly string name;

  public NamedStringList2(string tag, IEnumerable<string> values) {
    if (string.IsNullOrEmpty(tag)) {
      throw new ArgumentNullException("tag");
    }

    if (values == null) {
      throw new ArgumentNullException("values");
    }

    this.name = tag;
    // Copies the input into a read-only wrapper, so later changes to the caller's collection do
    // not show through.
    this.items = new List<string>(values).AsReadOnly();
  }

  public NamedStringList2(XmlReader reader) {
    if (reader == null) {
      throw new ArgumentNullException("reader");
    }

    XmlDocumentBase.ExpectElement(reader, "List"); // check if current node is correct
    this.name = XmlDocumentBase.ReadStringAttribute(reader, "tag", false);
    int count = XmlDocumentBase.ReadIntAttribute(reader, "count", null);
    string[] array = XmlDocumentBase.ReadStringArray(reader, count);
    List<string> list = new List<string>(count);
    // Each item is trimmed, so surrounding whitespace such as the line breaks WriteXml inserts
    // does not survive a read.
    foreach (string item in array) {
      list.Add(item.Trim());
    }
    this.items = list.AsReadOnly();
  }

  public override void WriteXml(XmlWriter writer) {
    if (writer == null) {
      throw new ArgumentNullException("writer");
    }

    writer.WriteStartElement("List");
    XmlDocumentBase.WriteStringAttribute(writer, "tag", this.GetName());
    XmlDocumentBase.WriteIntAttribute(writer, "count", this.items.Count);
    for (int i = 0; i < this.items.Count; i++) {
      // A line break goes before items 0, 16, 32 and so on; for example, 40 items produce three
      // breaks.
      if (0 == i % 16) {
        writer.WriteString(Environment.NewLine);
      }
      writer.WriteString(this.items[i]);
      // The looked-up string follows every item, including the last.
      writer.WriteString(StringLookup.LoadString(-1634220364));
    }
    writer.WriteEndElement();
  }

  /// <summary>
  /// Count of items.
  /// </summary>
  public int GetItemCount() {
    return this.items.Count;
  }

  public string GetName() {
    return this.name;
  }

  public string[] ToArray() {
    // A new array is built on each call, so callers may modify it without affecting the list.
    return System.Linq.Enumerable.ToArray(this.items);
  }

  public override bool Equals(object obj) {
    NamedStringList2 other = obj as NamedStringList2;
    if (ReferenceEquals(other, null)) {
      return false;
    }
    return other.GetName() == this.GetName() && XmlDocumentBase.SequenceEquals(other.items, this.items);
  }

  public override int GetHashCode() {
    string tag = GetName();
    if (tag == null) {
      tag = string.Empty;
    }
    // The null check keeps GetHashCode from throwing when no name was read.
    return tag.GetHashCode() ^ XmlDocumentBase.GetSequenceHash(this.items);
  }

  public static bool operator ==(NamedStringList2 lhs, NamedStringList2 rhs) {
    // Two null operands compare equal. A null left operand with a non-null right one is unequal
    // without calling Equals.
    if (ReferenceEquals(lhs, null)) {
      return ReferenceEquals(rhs, null);
    }
    return lhs.Equals(rhs);
  }

  public static bool operator !=(NamedStringList2 lhs, NamedStringList2 rhs) {
    return !(lhs == rhs);
  }
}
