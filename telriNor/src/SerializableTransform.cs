/*
 * Holds a labelled 4x4 transform that reads from and writes to an XML element as sixteen numbers,
 * column by column, and exposes scale, rotation and translation views of it. The stored matrix is
 * the only real state: each component getter or setter first decomposes it into the cached fields,
 * and each setter recomposes it. Equality and hashing compare the label and the exact matrix.
 */
#region Using Declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using Microsoft.Xna.Framework;
#endregion

/// <summary>
/// Labelled transformation matrix that can be read from and written to XML
/// </summary>
internal abstract class SerializableTransform
    : MatrixNode
{
    #region Constants
    const string LabelAttribute = @"label";
    const string RowFormat = @"{0}{1} {2} {3} {4}";
    #endregion

    #region Private Fields
    Vector3 _scale;
    Quaternion _rotation;
    Vector3 _translation;
    Matrix _matrix;
    #endregion

    #region Constructors
    /// <summary>
    /// Starts as the identity, so a product of elements can be built on it
    /// </summary>
    protected SerializableTransform()
    {
        SetMatrix(Matrix.Identity);
    }

    /// <summary>
    /// Reads a transform from the given element
    /// </summary>
    public SerializableTransform(XmlReader reader, string elementName)
    {
        if (reader == null)
            throw new ArgumentNullException(@"reader");

        XmlDocumentBase.ExpectElement(reader, elementName);
        SetLabel(XmlDocumentBase.ReadStringAttribute(reader, LabelAttribute, false));

        // Exactly sixteen numbers are requested and parsed with ParseFloat after trimming, which
        // pairs with the invariant-culture formatting in WriteColumn.
        string[] texts = XmlDocumentBase.ReadStringArray(reader, 16);
        var values = new List<float>(16);
        foreach (string text in texts)
            values.Add(XmlDocumentBase.ParseFloat(text.Trim()));

        // Values are stored column by column
        SetMatrix(new Matrix(
            values[0], values[4], values[8], values[12],
            values[1], values[5], values[9], values[13],
            values[2], values[6], values[10], values[14],
            values[3], values[7], values[11], values[15]));
    }
    #endregion

    #region Serialization
    /// <summary>
    /// Writes the transform as an element with the given name
    /// </summary>
    protected void WriteXml(XmlWriter writer, string elementName)
    {
        if (writer == null)
            throw new ArgumentNullException(@"writer");

        writer.WriteStartElement(elementName);
        XmlDocumentBase.WriteStringAttribute(writer, LabelAttribute, GetLabel());

        // Each line written holds one column, so for a translation matrix the last number of the
        // first three lines is X, Y and Z of the translation; e.g. translating by (2, 3, 4) writes
        // "1 0 0 2", "0 1 0 3", "0 0 1 4", "0 0 0 1".
        Matrix matrix = GetStoredMatrix();
        WriteColumn(writer, matrix.M11, matrix.M21, matrix.M31, matrix.M41);
        WriteColumn(writer, matrix.M12, matrix.M22, matrix.M32, matrix.M42);
        WriteColumn(writer, matrix.M13, matrix.M23, matrix.M33, matrix.M43);
        WriteColumn(writer, matrix.M14, matrix.M24, matrix.M34, matrix.M44);

        writer.WriteString(Environment.NewLine);
        writer.WriteEndElement();
    }

    private static void WriteColumn(XmlWriter writer,
        float first, float second, float third, float fourth)
    {
        // Invariant culture keeps the decimal separator as a point regardless of locale, matching
        // ParseFloat on read.
        writer.WriteString(string.Format(
            CultureInfo.InvariantCulture.NumberFormat, RowFormat,
            Environment.NewLine, first, second, third, fourth));
    }
    #endregion

    #region Matrix Access
    public Matrix GetStoredMatrix()
    {
        return _matrix;
    }

    public void SetMatrix(Matrix matrix)
    {
        _matrix = matrix;
    }

    public override Matrix GetMatrix()
    {
        return GetStoredMatrix();
    }

    /// <summary>
    /// Reading a component also refills the cached fields from the current matrix, so a matrix that
    /// cannot be decomposed makes getters throw too.
    /// </summary>
    public Vector3 GetScale()
    {
        DecomposeMatrix();
        return _scale;
    }

    /// <summary>
    /// Setters change one component and rebuild the matrix, so shear or any projective part of the
    /// previous matrix is lost.
    /// </summary>
    public void SetScale(Vector3 scale)
    {
        DecomposeMatrix();
        _scale = scale;
        ComposeMatrix();
    }

    public Quaternion GetRotation()
    {
        DecomposeMatrix();
        return _rotation;
    }

    public void SetRotation(Quaternion rotation)
    {
        DecomposeMatrix();
        _rotation = rotation;
        ComposeMatrix();
    }

    public Vector3 GetTranslation()
    {
        DecomposeMatrix();
        return _translation;
    }

    public void SetTranslation(Vector3 translation)
    {
        DecomposeMatrix();
        _translation = translation;
        ComposeMatrix();
    }

    private void DecomposeMatrix()
    {
        // Decompose fills all three cached fields at once; when it reports failure a plain
        // Exception is thrown before any setter recomposes.
        if (!GetStoredMatrix().Decompose(out _scale, out _rotation, out _translation))
            throw new Exception(@"Transformation matrix cannot be decomposed");
    }

    private void ComposeMatrix()
    {
        // XNA multiplies row vectors, so this order scales first, then rotates, then translates.
        SetMatrix(Matrix.CreateScale(_scale) *
            Matrix.CreateFromQuaternion(_rotation) *
            Matrix.CreateTranslation(_translation));
    }
    #endregion

    #region Equality
    public override bool Equals(object obj)
    {
        var other = obj as SerializableTransform;
        // ReferenceEquals avoids recursing into the overloaded == operator.
        if (ReferenceEquals(other, null))
            return false;
        // Matrix equality is exact per element, so two transforms that differ only by rounding are
        // not equal; an instance of one subclass can equal another subclass's instance with the
        // same data.
        return other.GetLabel() == GetLabel() &&
            other.GetStoredMatrix() == GetStoredMatrix();
    }

    public override int GetHashCode()
    {
        // A null label hashes as empty, which stays consistent with Equals because equal objects
        // share label and matrix.
        int labelHash = (GetLabel() ?? string.Empty).GetHashCode();
        return labelHash ^ GetStoredMatrix().GetHashCode();
    }

    public static bool operator ==(SerializableTransform left, SerializableTransform right)
    {
        if (ReferenceEquals(left, null))
            return ReferenceEquals(right, null);
        return left.Equals(right);
    }

    public static bool operator !=(SerializableTransform left, SerializableTransform right)
    {
        return !(left == right);
    }
    #endregion
}
