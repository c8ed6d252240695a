using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Microsoft.Xna.Framework;

/// <summary>
/// Rotation node given as an axis and an angle in degrees; it is stored as "x, y, z, angle" text
/// inside a Transform3Tween element.
/// </summary>
sealed class AxisRotation : MatrixNode
{
    Vector3 axis;
    float angle;


    /// <summary>
    /// Initializes a new instance of the <see cref="AxisRotation"/> class from an <see cref="XmlReader"/>.
    /// </summary>
    /// <param name="r">The <see cref="XmlReader"/> to read from.</param>
    /// <exception cref="ArgumentNullException">r is null.</exception>
    public AxisRotation(XmlReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException("r");
        }

        XmlDocumentBase.ExpectElement(r, "Transform3Tween");

        // The NodeName attribute is read as optional, so a node without it still loads.
        this.SetLabel(XmlDocumentBase.ReadStringAttribute(r, "NodeName", false));

        // The four parts are axis X, Y, Z and then the angle, in the same order WriteXml emits
        // them. For example "0, 1, 0, 90" gives a 90 degree turn about +Y.
        string[] parts = XmlDocumentBase.ReadStringArray(r, 4);

        List<float> values = new List<float>(4);

        foreach (string part in parts)
        {
            // Trim drops the space that follows each comma in the written form.
            values.Add(XmlDocumentBase.ParseFloat(part.Trim()));
        }

        this.SetAxis(new Vector3(values[0], values[1], values[2]));
        this.SetAngle(values[3]);

    }


    /// <summary>
    /// Gets the rotation axis.
    /// </summary>
    /// <returns>The rotation axis.</returns>
    public Vector3 GetAxis()
    {
        return this.axis;
    }

    /// <summary>
    /// Sets the rotation axis.
    /// </summary>
    /// <param name="value">The rotation axis.</param>
    public void SetAxis(Vector3 value)
    {
        this.axis = value;
    }

    /// <summary>
    /// Gets the rotation angle in degrees.
    /// </summary>
    /// <returns>The rotation angle.</returns>
    public float GetAngle()
    {
        return this.angle;
    }

    /// <summary>
    /// Sets the rotation angle in degrees.
    /// </summary>
    /// <param name="value">The rotation angle.</param>
    public void SetAngle(float value)
    {
        this.angle = value;
    }


    /// <summary>
    /// CreateFromAxisAngle gives a unit quaternion only for a unit axis. Normalizing the axis
    /// first keeps the resulting matrix a pure rotation by the stored angle when the stored axis
    /// has any other length.
    /// </summary>
    public Quaternion GetRotation()
    {
        float radians = MathHelper.ToRadians(this.GetAngle());
        Vector3 unitAxis = this.GetAxis();
        if (unitAxis != Vector3.Zero)
        {
            unitAxis.Normalize();
        }
        Quaternion result = Quaternion.CreateFromAxisAngle(unitAxis, radians);
        result.Normalize();
        return result;
    }

    public override Matrix GetMatrix()
    {
        return Matrix.CreateFromQuaternion(this.GetRotation());
    }


    #region I/O

    public override void WriteXml(XmlWriter w)
    {
        if (w == null)
        {
            throw new ArgumentNullException("w");
        }

        w.WriteStartElement("Transform3Tween");
        XmlDocumentBase.WriteStringAttribute(w, "NodeName", this.GetLabel());

        // Invariant formatting keeps the decimal point a '.', so a culture's decimal comma can't
        // be confused with the ", " separator the reader splits on.
        w.WriteString(string.Format(NumberFormatInfo.InvariantInfo,
                                    "{0}, {1}, {2}, {3}",
                                    this.GetAxis().X,
                                    this.GetAxis().Y,
                                    this.GetAxis().Z,
                                    this.GetAngle()));

        w.WriteString(Environment.NewLine);
        w.WriteEndElement();
    }

    #endregion


    #region Equality

    public override bool Equals(object obj)
    {
        AxisRotation tween = obj as AxisRotation;

        if (object.ReferenceEquals(tween, null))
        {
            return false;
        }

        // Floats are compared exactly, so a value that went through a text round trip may not
        // equal the value it came from.
        return
            tween.GetLabel() == this.GetLabel() &&
            tween.GetAxis() == this.GetAxis() &&
            tween.GetAngle() == this.GetAngle();
    }

    public override int GetHashCode()
    {
        // A null label hashes as an empty string, matching Equals, where two null labels compare
        // equal.
        return
            (this.GetLabel() ?? string.Empty).GetHashCode() ^
            this.GetAxis().GetHashCode() ^
            this.GetAngle().GetHashCode();
    }

    /// <summary>
    /// A null left side is handled here because calling Equals on it would throw.
    /// </summary>
    public static bool operator ==(AxisRotation left, AxisRotation right)
    {
        if (object.ReferenceEquals(left, null))
        {
            return object.ReferenceEquals(right, null);
        }
        else
        {
            return left.Equals(right);
        }
    }

    public static bool operator !=(AxisRotation left, AxisRotation right)
    {
        return !(left == right);
    }

    #endregion
}
