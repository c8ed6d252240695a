/*
 * Holds an immutable, named list of floats that can be built from floats, Vector3s or matrices, or
 * read back from a FloatListXmlWriter element, and written out in that same element form. Vectors
 * and matrices are flattened into the list, and the To...Array methods regroup it, so
 * FlattenMatrices and ReadMatrix must agree on element order. Equality and hashing cover both the
 * name and the float sequence, and the == operator accepts null on either side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;

internal sealed class FloatBuffer : XmlDocumentBase
{
	/// <summary>
	/// Wrapped read-only after copying, so later changes to the caller's collection never reach
	/// this buffer.
	/// </summary>
	private readonly IList<float> _list;
	private readonly string _xmlWriterClassName;

	public FloatBuffer(string xmlWriterClassName, IEnumerable<float> list)
	{
		if (string.IsNullOrEmpty(xmlWriterClassName))
		{
			throw new ArgumentNullException("xmlWriterClassName");
		}

		if (list == null)
		{
			throw new ArgumentNullException("list");
		}

		_xmlWriterClassName = xmlWriterClassName;
		// Copying into a new List enumerates a lazy input once, here, rather than on each later
		// use.
		_list = new List<float>(list).AsReadOnly();
	}

	public FloatBuffer(string xmlWriterClassName, IEnumerable<Vector3> list3)
	{
		if (string.IsNullOrEmpty(xmlWriterClassName))
		{
			throw new ArgumentNullException("xmlWriterClassName");
		}

		if (list3 == null)
		{
			throw new ArgumentNullException("list3");
		}

		_xmlWriterClassName = xmlWriterClassName;

		// Each vector yields X, Y, Z in turn, so n vectors become 3n floats.
		_list = new List<float>(FlattenVectors(list3)).AsReadOnly();
	}

	public FloatBuffer(string xmlWriterClassName, IEnumerable<Matrix> list16)
	{
		if (string.IsNullOrEmpty(xmlWriterClassName))
		{
			throw new ArgumentNullException("xmlWriterClassName");
		}

		if (list16 == null)
		{
			throw new ArgumentNullException("list16");
		}

		_xmlWriterClassName = xmlWriterClassName;

		_list = new List<float>(FlattenMatrices(list16)).AsReadOnly();
	}

	public FloatBuffer(XmlReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}

		ExpectElement(reader, "FloatListXmlWriter");

		_xmlWriterClassName = ReadStringAttribute(reader, "xmlWriterClassName", false);

		// The count sizes both the token read and the list's capacity.
		int count = ReadIntAttribute(reader, "listCount", null);

		string[] tokens = ReadStringArray(reader, count);

		var list = new List<float>(count);

		foreach (var token in tokens)
		{
			list.Add(ParseFloat(token.Trim()));
		}

		_list = list.AsReadOnly();
	}

	public override void WriteXml(XmlWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}

		writer.WriteStartElement("FloatListXmlWriter");

		WriteStringAttribute(writer, "xmlWriterClassName", GetName());

		WriteIntAttribute(writer, "listCount", _list.Count);

		for (int i = 0; i < _list.Count; i++)
		{
			// A newline comes before every 16th value, so with 32 values each matrix starts on its
			// own line; every value, including the last, is followed by a space.
			if (i % 16 == 0)
			{
				writer.WriteString(Environment.NewLine);
			}

			// Invariant "G" formatting keeps '.' as the decimal separator whatever the machine's
			// locale.
			writer.WriteString(_list[i].ToString("G", System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
			writer.WriteString(" ");
		}

		writer.WriteEndElement();
	}

	public int GetCount()
	{
		return _list.Count;
	}

	public string GetName()
	{
		return _xmlWriterClassName;
	}

	public float[] ToArray()
	{
		return _list.ToArray();
	}

	public Vector3[] ToVector3Array()
	{
		// The length must divide evenly: 6 floats give 2 vectors, while 7 throws.
		if (_list.Count % 3 != 0)
		{
			throw new InvalidOperationException("Not a valid Vector3 set");
		}

		var result = new Vector3[_list.Count / 3];
		int i = 0;
		int j = 0;

		while (i < _list.Count)
		{
			// Vector3 is a struct, so these assignments change the array element in place; i
			// advances three times per j.
			result[j].X = _list[i++];
			result[j].Y = _list[i++];
			result[j++].Z = _list[i++];
		}

		return result;
	}

	public Vector2[] ToVector2Array()
	{
		if (_list.Count % 2 != 0)
		{
			throw new InvalidOperationException("Not a valid Vector2 set");
		}

		var result = new Vector2[_list.Count / 2];
		int i = 0;
		int j = 0;

		while (i < _list.Count)
		{
			result[j].X = _list[i++];
			result[j++].Y = _list[i++];
		}

		return result;
	}

	public Matrix[] ToMatrixArray()
	{
		if (_list.Count % 16 != 0)
		{
			throw new InvalidOperationException("Not a valid Matrix set");
		}

		var result = new Matrix[_list.Count / 16];

		int i = 0;
		int j = 0;
		// i steps by 16 per matrix while j counts matrices, so 32 floats fill result[0] and
		// result[1].
		for (; i < _list.Count; i += 16)
		{
			result[j++] = ReadMatrix(i);
		}

		return result;
	}

	/// <summary>
	/// Reads 16 floats from index i in the same column order that FlattenMatrices writes. Throws if
	/// fewer than 16 values remain after i.
	/// </summary>
	public Matrix ReadMatrix(int i)
	{
		Matrix result;
		result.M11 = _list[i++];
		result.M21 = _list[i++];
		result.M31 = _list[i++];
		result.M41 = _list[i++];
		result.M12 = _list[i++];
		result.M22 = _list[i++];
		result.M32 = _list[i++];
		result.M42 = _list[i++];
		result.M13 = _list[i++];
		result.M23 = _list[i++];
		result.M33 = _list[i++];
		result.M43 = _list[i++];
		result.M14 = _list[i++];
		result.M24 = _list[i++];
		result.M34 = _list[i++];
		result.M44 = _list[i++];
		return result;
	}

	private static IEnumerable<float> FlattenVectors(IEnumerable<Vector3> t)
	{
		foreach (var v in t)
		{
			yield return v.X;
			yield return v.Y;
			yield return v.Z;
		}
	}

	private static IEnumerable<float> FlattenMatrices(IEnumerable<Matrix> t)
	{
		foreach (var m in t)
		{
			// Writes column by column (M11, M21, M31, M41 first), the order ReadMatrix reads back.
			yield return m.M11;
			yield return m.M21;
			yield return m.M31;
			yield return m.M41;
			yield return m.M12;
			yield return m.M22;
			yield return m.M32;
			yield return m.M42;
			yield return m.M13;
			yield return m.M23;
			yield return m.M33;
			yield return m.M43;
			yield return m.M14;
			yield return m.M24;
			yield return m.M34;
			yield return m.M44;
		}
	}

	public override bool Equals(object obj)
	{
		var that = obj as FloatBuffer;
		if (object.ReferenceEquals(that, null))
		{
			return false;
		}

		return (that.GetName() == this.GetName()) && SequenceEquals(that._list, this._list);
	}

	public override int GetHashCode()
	{
		// A null name hashes like an empty string, so hashing never throws on it.
		int hashXmlWriterClassName = (this.GetName() == null ? string.Empty : this.GetName()).GetHashCode();
		return hashXmlWriterClassName ^ GetSequenceHash(this._list);
	}

	public static bool operator ==(FloatBuffer lhs, FloatBuffer rhs)
	{
		// Two nulls compare equal, null against non-null is unequal, and otherwise Equals decides.
		return object.ReferenceEquals(lhs, null) ?
			object.ReferenceEquals(rhs, null) :
			lhs.Equals(rhs);
	}

	public static bool operator !=(FloatBuffer lhs, FloatBuffer rhs)
	{
		return !(lhs == rhs);
	}
}
