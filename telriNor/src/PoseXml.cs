/*
 * Writes and reads pose data as XML, using invariant-culture number text so files parse the same
 * under any locale. A vector is written as a child element whose Value attribute holds three
 * space-separated numbers. A rotation is written as a sequence of Rotation elements, each carrying
 * an axis and an angle in degrees; AppendEulerRotation emits three of these for X, Y and Z.
 * ReadRotation multiplies the listed rotations together in document order. Element and attribute
 * names are public static fields shared by the writer and the reader.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Xna.Framework;

public sealed class PoseXml
{
    public static string VectorElementName = StringLookup.LoadString(-1634253952);
    public static string RotationElementName = "Rotation";
    public static string AxisAttributeName = "Axis";
    public static string VectorValueName = "Value";
    public static string AngleAttributeName = "Angle";
    /// <summary>
    /// Separators for ParseVector3; RemoveEmptyEntries makes a run of them count as one.
    /// </summary>
    public static char[] WhitespaceChars = { ' ', '\t', '\r', '\n' };

    public static void AppendAttribute(XmlDocument doc, XmlNode node, string name, string value)
    {
        var attribute = doc.CreateAttribute(name);
        attribute.Value = value;
        node.Attributes.Append(attribute);
    }

    public static void AppendFloatAttribute(XmlDocument doc, XmlNode node, string name, float value)
    {
        AppendAttribute(doc, node, name, FormatFloat(value));
    }

    public static void AppendIntAttribute(XmlDocument doc, XmlNode node, string name, int value)
    {
        AppendAttribute(doc, node, name, FormatInt(value));
    }

    public static string FormatInt(int value)
    {
        return string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0}", value);
    }

    public static string FormatFloat(float value)
    {
        // The "e" format gives exponential notation with six decimals, for example 1.5f becomes
        // "1.500000e+000".
        return string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:e}", value);
    }

    public static void AppendVector3Attribute(XmlDocument doc, XmlNode node, string name, Vector3 value)
    {
        AppendAttribute(doc, node, name, FormatVector3(value));
    }

    public static string FormatVector3(Vector3 value)
    {
        // Components use default float text rather than the exponential form, but the decimal
        // point is still '.'.
        return string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0} {1} {2}", value.X, value.Y, value.Z);
    }

    public static string FormatVector2(Vector2 value)
    {
        return string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0} {1}", value.X, value.Y);
    }

    public static void AppendVector3Element(XmlDocument doc, XmlNode node, Vector3 value)
    {
        var child = doc.CreateElement(VectorElementName);
        node.AppendChild(child);
        AppendVector3Attribute(doc, child, VectorValueName, value);
    }

    public static void AppendEulerRotation(XmlDocument doc, XmlNode node, Quaternion value)
    {
        var euler123 = new telriNor.EulerAngles.EulerAngles123(value);
        // Angles are in degrees, and the X, Y, Z order matters because ReadRotation composes the
        // elements in document order.
        AppendAxisRotation(doc, node, Vector3.UnitX, euler123.RXDegrees);
        AppendAxisRotation(doc, node, Vector3.UnitY, euler123.RYDegrees);
        AppendAxisRotation(doc, node, Vector3.UnitZ, euler123.RZDegrees);
    }

    public static void AppendAxisRotation(XmlDocument doc, XmlNode node, Vector3 axis, float angle)
    {
        var child = doc.CreateElement(RotationElementName);
        node.AppendChild(child);
        AppendVector3Attribute(doc, child, AxisAttributeName, axis);
        AppendFloatAttribute(doc, child, AngleAttributeName, angle);
    }

    public static Vector3 ReadVector3(XPathNavigator node, string name)
    {
        // SelectChildren takes name as the namespace URI, so only children in that namespace
        // match; the first one with a Value attribute wins.
        foreach (XPathNavigator child in node.SelectChildren(VectorElementName, name))
        {
            foreach (XPathNavigator sub in child.Select("@*"))
            {
                string subName = sub.Name;
                if (subName == VectorValueName)
                    return ParseVector3(sub.Value);
            }
        }
        // Reached when no matching element carries a Value attribute.
        throw new Exception("Cannot scan Vector3");
    }

    public static Quaternion ReadRotation(XPathNavigator node, string name)
    {
        // With no Rotation children, the identity is returned.
        Quaternion q = Quaternion.Identity;

        foreach (XPathNavigator child in node.SelectChildren(RotationElementName, name))
        {
            var axis = Vector3.Zero;
            float angle = 0.0f;
            foreach (XPathNavigator sub in child.Select("@*"))
            {
                string subName = sub.Name;
                if (subName == AxisAttributeName)
                    axis = ParseVector3(sub.Value);
                else if (subName == AngleAttributeName)
                    angle = ParseFloat(sub.Value);
            }
            axis.Normalize();
            // The degrees are converted to radians, so 90 becomes π/2.
            var q1 = Quaternion.CreateFromAxisAngle(axis, MathHelper.ToRadians(angle));
            q1.Normalize();
            // Each later element is multiplied on the left of the running product, so X, Y, Z
            // elements give Z * Y * X.
            q = q1 * q;
        }

        return q;
    }

    private static float ParseFloat(string str)
    {
        // NumberStyles.Float accepts a sign and an exponent, so text from FormatFloat parses back.
        return float.Parse(str, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat);
    }

    static Vector3 ParseVector3(string str)
    {
        // At least three tokens are required and extra tokens are ignored; fewer throws when
        // indexing.
        string[] tokens = str.Split(WhitespaceChars, StringSplitOptions.RemoveEmptyEntries);

        Vector3 v;
        v.X = ParseFloat(tokens[0]);
        v.Y = ParseFloat(tokens[1]);
        v.Z = ParseFloat(tokens[2]);
        return v;
    }
}
