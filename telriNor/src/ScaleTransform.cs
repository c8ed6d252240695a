using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Microsoft.Xna.Framework;

/// <summary>
/// 拡大縮小の値を保持する変換ノードです。
/// </summary>
internal sealed class ScaleTransform : MatrixNode
{
    /// <summary>
    /// Per-axis scale factors; GetMatrix builds the scale matrix from them.
    /// </summary>
    private Vector3 _scale;

    /// <summary>
    /// ScaleTransform クラスの新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="reader">The XML element of data.</param>
    public ScaleTransform(XmlReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
        }

        XmlDocumentBase.ExpectElement(reader, StringLookup.LoadString(-1634217651));

        #region Attributes

        this.SetLabel(XmlDocumentBase.ReadStringAttribute(reader, StringLookup.LoadString(-1634215142), false));

        #endregion

        #region Content

        // Fewer than three values makes the indexing below throw; values past the third are parsed
        // but ignored.
        string[] vectors = XmlDocumentBase.ReadStringArray(reader, 3);
        List<float> result = new List<float>(3);
        foreach (string s in vectors)
        {
            result.Add(XmlDocumentBase.ParseFloat(s.Trim()));
        }
        this.SetScale(new Vector3(result[0], result[1], result[2]));

        #endregion
    }

    /// <summary>
    /// スケール値を取得します。
    /// </summary>
    public Vector3 Scale()
    {
        return this._scale;
    }

    /// <summary>
    /// スケール値を設定します。
    /// </summary>
    public void SetScale(Vector3 value)
    {
        this._scale = value;
    }

    /// <summary>
    /// スケール行列を返します。
    /// </summary>
    /// <returns>スケール行列です。</returns>
    public override Matrix GetMatrix()
    {
        return Matrix.CreateScale(this.Scale());
    }

    #region IO

    /// <summary>
    /// Writes the node as XML using a XML writer.
    /// </summary>
    /// <param name="writer">A valid XML writer.</param>
    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        }

        writer.WriteStartElement(StringLookup.LoadString(-1634217651));
        XmlDocumentBase.WriteStringAttribute(writer, StringLookup.LoadString(-1634215142), this.GetLabel());
        // Invariant culture keeps the number format independent of the machine's locale.
        writer.WriteString(String.Format(CultureInfo.InvariantCulture.NumberFormat, StringLookup.LoadString(-1634213426), new object[]
        {
            this.Scale().X,
            this.Scale().Y,
            this.Scale().Z
        }));
        writer.WriteString(Environment.NewLine);
        writer.WriteEndElement();
    }

    #endregion

    #region Overrides - object

    /// <summary>
    /// 他プロパティと比較します。
    /// </summary>
    /// <param name="obj">比較元となる値です。</param>
    /// <returns>true : 合致。 false : 異なります。</returns>
    public override bool Equals(object obj)
    {
        ScaleTransform other = obj as ScaleTransform;
        if (object.ReferenceEquals(other, null))
        {
            return false;
        }

        // Label and all three factors must match exactly; float components are compared without
        // tolerance.
        return other.GetLabel() == this.GetLabel() && other.Scale() == this.Scale();
    }

    /// <summary>
    /// このプロパティのハッシュ コードを返します。
    /// </summary>
    /// <returns>このプロパティのハッシュ コード。</returns>
    public override int GetHashCode()
    {
        // A null label hashes like an empty one, and equal objects still get equal hashes.
        return (GetLabel() ?? string.Empty).GetHashCode() ^ Scale().GetHashCode();
    }

    /// <summary>
    /// ２つのプロパティを比較します。
    /// </summary>
    /// <param name="value1">比較元となる値です。</param>
    /// <param name="value2">比較元となる値です。</param>
    /// <returns>true : 合致。 false : 異なります。</returns>
    public static bool operator ==(ScaleTransform value1, ScaleTransform value2)
    {
        // ReferenceEquals keeps the null checks from calling this operator again and recursing.
        if (object.ReferenceEquals(value1, null))
        {
            return object.ReferenceEquals(value2, null);
        }
        return value1.Equals(value2);
    }

    /// <summary>
    /// ２つのプロパティを比較します。
    /// </summary>
    /// <param name="value1">比較元となる値です。</param>
    /// <param name="value2">比較元となる値です。</param>
    /// <returns>true : 異なります。 false : 合致。</returns>
    public static bool operator !=(ScaleTransform value1, ScaleTransform value2)
    {
        return !(value1 == value2);
    }

    #endregion
}
