using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// 封装图像项。
/// </summary>
/// <threadsafety>此类型任何静态（在 Visual Basic 中为 Shared）成员都是线程安全的。此类型的任何实例成员不保证是线程安全的。</threadsafety>
internal sealed class ImageEntry : XmlDocumentBase {
    /// <summary>
    /// Texture and Tint are neither written to XML nor part of Equals or GetHashCode.
    /// </summary>
    public Texture2D Texture;

    public Vector4 Tint;

    private string name;
    private string source;
    private XmlNodeData data;

    /// <summary>
    /// 初始化 <see cref="ImageEntry"/> 的新实例。
    /// </summary>
    /// <param name="reader">要从中读取 XML 的 XmlReader。</param>
    public ImageEntry(XmlReader reader) {
        Dictionary<string, Action> childrenActions;

        if(reader == null) {
            throw new ArgumentNullException("reader");
        }

        // The reader must be on a FitClone element. Context is read before MeshID, the same order
        // WriteXml uses.
        XmlDocumentBase.ExpectElement(reader, "FitClone");

        this.SetName(XmlDocumentBase.ReadStringValue(reader, "Context", false));
        this.SetSource(XmlDocumentBase.ReadStringValue(reader, "MeshID", false));

        childrenActions = new Dictionary<string, Action>();
        // The lambda captures the reader and builds the data from the current RenderData child. If
        // no such child is seen, data stays null.
        childrenActions.Add("RenderData", () => this.SetData(new XmlNodeData(reader)));

        XmlDocumentBase.ForEachChild(reader, childrenActions);

        // Skip moves the reader past the whole FitClone element.
        reader.Skip();
    }

    /// <summary>
    /// 获取名称。
    /// </summary>
    public string GetName() {
        return this.name;
    }

    /// <summary>
    /// 设置名称。
    /// </summary>
    public void SetName(string value) {
        this.name = value;
    }

    /// <summary>
    /// 查找名称与给定值匹配的 <see cref="ImageEntry"/>。
    /// </summary>
    /// <param name="source">要搜索的集合。</param>
    /// <param name="name">要匹配的值。</param>
    public static ImageEntry FindByName(IList<ImageEntry> source, string name) {
        ImageEntry result = null;
        foreach(ImageEntry match in source) {
            // Stored names have no '#', but the search name must carry one. For example, a stored
            // "hero" matches "#hero" and never "hero". A null stored name concatenates to "#", so
            // it matches only the search string "#".
            if(("#" + match.GetName()) == name) {
                result = match;
                break;
            }
        }

        // The first match wins. The result is null when nothing matches or the list is empty.
        return result;
    }

    /// <summary>
    /// 获取来源。
    /// </summary>
    public string GetSource() {
        return this.source;
    }

    /// <summary>
    /// 设置来源。
    /// </summary>
    public void SetSource(string value) {
        this.source = value;
    }

    /// <summary>
    /// 获取 <see cref="XmlNodeData"/> 实例。
    /// </summary>
    public XmlNodeData GetData() {
        return this.data;
    }

    /// <summary>
    /// 设置 <see cref="XmlNodeData"/> 实例。
    /// </summary>
    public void SetData(XmlNodeData data) {
        this.data = data;
    }

    /// <summary>
    /// 写入 XML。
    /// </summary>
    /// <param name="writer">要写入的 XML 写入器。</param>
    public override void WriteXml(XmlWriter writer) {
        if(writer == null) {
            throw new ArgumentNullException("writer");
        }

        writer.WriteStartElement("FitClone");

        XmlDocumentBase.WriteValueElement(writer, "Context", this.GetName());
        XmlDocumentBase.WriteValueElement(writer, "MeshID", this.GetSource());

        XmlDocumentBase.WriteObject(writer, this.GetData());

        writer.WriteEndElement();
    }

    /// <summary>
    /// 确定指定的 obj 是否等于此实例。
    /// </summary>
    public override bool Equals(object obj) {
        ImageEntry imageEntry;

        imageEntry = obj as ImageEntry;
        if(object.ReferenceEquals(imageEntry, null)) {
            return false;
        }

        // Texture and Tint are ignored here. Two entries that differ only in them are equal.
        return imageEntry.GetSource() == this.GetSource()
            && imageEntry.GetName() == this.GetName()
            && imageEntry.GetData() == this.GetData();
    }

    /// <summary>
    /// 返回此实例的哈希代码。
    /// </summary>
    public override int GetHashCode() {
        string name;

        name = this.GetName();
        // Null name and source hash as empty strings, so entries that Equals finds equal with null
        // fields still get equal hashes.
        if(name == null) {
            name = string.Empty;
        }

        string source;

        source = this.GetSource();
        if(source == null) {
            source = string.Empty;
        }

        // A null data part adds 0, so it leaves the combined hash unchanged.
        return name.GetHashCode()
            ^ source.GetHashCode()
            ^ (this.GetData() == null ? 0 : this.GetData().GetHashCode());
    }

    /// <summary>
    /// 比较 left 参数和 right 参数是否相等。
    /// </summary>
    /// <param name="left">“左侧”的 <see cref="ImageEntry"/>。</param>
    /// <param name="right">“右侧”的 <see cref="ImageEntry"/>。</param>
    public static bool operator ==(ImageEntry left, ImageEntry right) {
        // This check keeps a null left side from calling Equals, which would throw. Two nulls
        // compare equal.
        if(object.ReferenceEquals(left, null)) {
            return object.ReferenceEquals(right, null);
        }

        return left.Equals(right);
    }

    /// <summary>
    /// 比较 left 参数和 right 参数是否不相等。
    /// </summary>
    /// <param name="left">“左侧”的 <see cref="ImageEntry"/>。</param>
    /// <param name="right">“右侧”的 <see cref="ImageEntry"/>。</param>
    public static bool operator !=(ImageEntry left, ImageEntry right) {
        return !(left == right);
    }
}
