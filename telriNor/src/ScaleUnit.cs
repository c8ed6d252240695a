/*
 * Describes a length unit as its size in meters plus a name, and converts values between that unit
 * and meters. ScaleValue and ScaleVector multiply by the scale, while DivideValue and DivideVector
 * divide by it. Instances are immutable; they can be built directly, read from an XML element or
 * written back to one. Equality requires both the scale and the name to match.
 */
using System;
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;

internal sealed class ScaleUnit : XmlDocumentBase
{
    private readonly float _unitLength;
    private readonly string _unitName;

    #region Constructors

    public ScaleUnit(float unitLength, string unitName)
    {
        // Rejects zero and negative lengths, which also keeps the divisions below from dividing by
        // zero for units built through this constructor.
        if (unitLength <= 0)
        {
            throw new ArgumentOutOfRangeException(StringLookup.LoadString(-1634213712), unitLength,
                            StringLookup.LoadString(-1634213745));
        }

        _unitLength = unitLength;
        _unitName = unitName;
    }

    public ScaleUnit(XmlReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215541));  
        }

        XmlDocumentBase.ExpectElement(reader, StringLookup.LoadString(-1634215795));

        // When the length attribute is absent, 1.0 is passed as the fallback; a missing name
        // becomes an empty string instead of null.
        _unitLength = ReadFloatAttribute(reader, StringLookup.LoadString(-1634213734), (float?)1.0);  
        _unitName = ReadStringAttribute(reader, StringLookup.LoadString(-1634215467), false) ?? string.Empty;  

        // Moves the reader past this whole element, so the caller continues at the next sibling.
        reader.Skip();
    }

    #endregion 

    #region Properties

    public static readonly ScaleUnit Identity = new ScaleUnit(1f, StringLookup.LoadString(-1634213734));

    /// <summary>
    /// With a scale of 0.01, ScaleValue(250) gives 2.5 and DivideValue(2.5) gives 250.
    /// </summary>
    public static readonly ScaleUnit Centimeter = new ScaleUnit(0.01f, StringLookup.LoadString(-1634213650));

    public float GetScale()
    {
        return _unitLength;
    }

    public string GetUnitName()
    {
        return _unitName;
    }

    #endregion 

    #region Methods

    public float ScaleValue(float length)
    {
        return length * GetScale();
    }

    public Vector3 ScaleVector(Vector3 length)
    {
        return length * GetScale();
    }

    public float DivideValue(float meters)
    {
        return meters / GetScale();
    }

    public Vector3 DivideVector(Vector3 meters)
    {
        return meters / GetScale();
    }

    public override bool Equals(object obj)
    {
        ScaleUnit other = obj as ScaleUnit;
        if (object.ReferenceEquals(other, null))
        {
            return false;
        }

        // Scales are compared exactly, with no tolerance.
        return other.GetScale() == GetScale() && other.GetUnitName() == GetUnitName();
    }

    public override int GetHashCode()
    {
        // A null name adds 0 to the hash.
        return GetScale().GetHashCode() ^ (GetUnitName() == null ? 0
            : GetUnitName().GetHashCode());
    }

    public static bool operator ==(ScaleUnit a, ScaleUnit b)
    {
        if (object.ReferenceEquals(a, null))
        {
            return object.ReferenceEquals(b, null);
        }

        return a.Equals(b);
    }

    public static bool operator !=(ScaleUnit a, ScaleUnit b)
    {
        return !(a == b);
    }

    #endregion Methods

    #region XmlSerializable implementation
    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
        }

        writer.WriteStartElement(StringLookup.LoadString(-1634215795));

        WriteFloatAttribute(writer, StringLookup.LoadString(-1634213734), _unitLength);
        WriteStringAttribute(writer, StringLookup.LoadString(-1634215467), _unitName);

        writer.WriteEndElement();
    }
    #endregion

}
