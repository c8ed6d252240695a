using Microsoft.Xna.Framework;
using System;
using System.Xml;

/// <summary>
/// 封装一个键/值对 XML 节点。
/// </summary>
/// <threadsafety>此类型在任何公共静态（在 Visual Basic 中为共享）成员上都是线程安全的。不保证此类型实例的线程安全。</threadsafety>
internal sealed class KeyValueEntry : XmlDocumentBase {
    private readonly string trackContextId;
    private readonly string fitContextId;

    /// <summary>
    /// 初始化 <see cref="KeyValueEntry"/> 类的新实例。
    /// </summary>
    /// <param name="fitContextId">值。</param>
    /// <param name="trackContextId">键。</param>
    public KeyValueEntry(string fitContextId, string trackContextId) {
        // The arguments come in value-then-key order, the reverse of the key/value accessors. An
        // empty string is rejected with ArgumentNullException, the same as null.
        if(string.IsNullOrEmpty(trackContextId)) {
            throw new ArgumentNullException("trackContextId");
        }

        if(string.IsNullOrEmpty(fitContextId)) {
            throw new ArgumentNullException("fitContextId");
        }

        this.trackContextId = trackContextId;
        this.fitContextId = fitContextId;
    }

    /// <summary>
    /// 初始化 <see cref="KeyValueEntry"/> 类的新实例。
    /// </summary>
    /// <param name="reader">要读取的 XML 读取器。</param>
    public KeyValueEntry(XmlReader reader) {
        if(reader == null) {
            throw new ArgumentNullException("reader");
        }

        // The reader must be on a CodeFormerFitContext element. The children are read in the order
        // WriteXml writes them: Track Context ID, then Fit Context ID.
        XmlDocumentBase.ExpectElement(reader, "CodeFormerFitContext");
        this.trackContextId = XmlDocumentBase.ReadStringValue(reader, "Track Context ID", true);
        this.fitContextId = XmlDocumentBase.ReadStringValue(reader, "Fit Context ID", true);
        // Skip moves the reader past this element, so the caller continues at the next sibling.
        reader.Skip();
    }

    /// <summary>
    /// 写入 XML。
    /// </summary>
    /// <param name="writer">要写入的 XML 写入器。</param>
    /// <exception cref="T:System.ArgumentNullException">
    /// <paramref name="writer"/> 是 null。</exception>
    public override void WriteXml(XmlWriter writer) {
        if(writer == null) {
            throw new ArgumentNullException("writer");
        }

        // The element and child names must match the reading constructor, or a written entry can't
        // be read back.
        writer.WriteStartElement("CodeFormerFitContext");
        XmlDocumentBase.WriteValueElement(writer, "Track Context ID", this.GetKey());
        XmlDocumentBase.WriteValueElement(writer, "Fit Context ID", this.GetValue());
        writer.WriteEndElement();
    }

    /// <summary>
    /// 获取键。
    /// </summary>
    public string GetKey() {
        return this.trackContextId;
    }

    /// <summary>
    /// 获取值。
    /// </summary>
    public string GetValue() {
        return this.fitContextId;
    }


    #region Base class overrides

    /// <summary>
    /// 确定指定的 obj 是否等于此实例。
    /// </summary>
    /// <param name="obj">要与当前实例进行比较的 System.Object。</param>
    public override bool Equals(object obj) {
        KeyValueEntry wrapper = obj as KeyValueEntry;
        if(object.ReferenceEquals(wrapper, null)) {
            return false;
        }

        // Both strings are compared by ordinal value with ==, so case differences make entries
        // unequal.
        return wrapper.GetValue() == this.GetValue()
            && wrapper.GetKey() == this.GetKey();
    }

    /// <summary>
    /// 返回此实例的哈希代码。
    /// </summary>
    public override int GetHashCode() {
        // XOR makes the hash symmetric, so swapping key and value gives the same hash. Equals
        // still tells such entries apart.
        return GetValue().GetHashCode() ^ GetKey().GetHashCode();
    }

    #endregion


    #region Operators

    /// <summary>
    /// 确定 left 参数是否等于 right 参数。
    /// </summary>
    /// <param name="left">“左侧”<see cref="KeyValueEntry"/>。</param>
    /// <param name="right">“右侧”<see cref="KeyValueEntry"/>。</param>
    public static bool operator ==(KeyValueEntry left, KeyValueEntry right) {
        // A null left side is handled here, because left.Equals would throw on it. Two nulls
        // compare equal.
        if(object.ReferenceEquals(left, null)) {
            return object.ReferenceEquals(right, null);
        }

        return left.Equals(right);
    }

    /// <summary>
    /// 确定 left 参数是否不等于 right 参数。
    /// </summary>
    /// <param name="left">“左侧”<see cref="KeyValueEntry"/>。</param>
    /// <param name="right">“右侧”<see cref="KeyValueEntry"/>。</param>
    public static bool operator !=(KeyValueEntry left, KeyValueEntry right) {
        return !(left == right);
    }

    #endregion
}
