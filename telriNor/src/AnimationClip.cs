/*
 * Holds an accessor element: a key count, a delay, a label, a stride and an ordered list of
 * SettingEntry2 channels. It can be built from a named FloatBuffer or NamedStringList2, read from
 * an XmlReader, or written back with WriteXml. Equality and hashing take in every field and each
 * channel in order, so two clips match only when their channel lists match element by element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

internal sealed class AnimationClip : XmlDocumentBase
{
	private int _count;
	private int _delay;
	private string _label;
	private int _stride;
	private readonly IList<SettingEntry2> _channels = new List<SettingEntry2>();

	/// <summary>
	/// Sets count 0, delay 0 and stride 1. Every other constructor chains here first and then
	/// overwrites some of these values.
	/// </summary>
	public AnimationClip()
	{
		SetCount(0);
		SetDelay(0);
		SetStride(1);
	}

	/// <summary>
	/// An accessor over the given values, one key per stride values, labelled with their name.
	/// </summary>
	public AnimationClip(FloatBuffer values, int stride = 1)
		: this(values.GetName(), values.GetCount(), stride)
	{
	}

	public AnimationClip(NamedStringList2 values)
		: this(values.GetName(), values.GetItemCount(), 1)
	{
	}

	/// <summary>
	/// The count is the number of keys, found by integer division: 32 values with stride 16 give 2
	/// keys, and 33 values also give 2 because the remainder is dropped. A stride of 0 throws
	/// DivideByZeroException.
	/// </summary>
	private AnimationClip(string source, int count, int stride)
		: this()
	{
		SetLabel(source);
		SetCount(count / stride);
		SetStride(stride);
	}

	public AnimationClip(XmlReader reader)
		: this()
	{
		if (reader == null)
		{
			throw new ArgumentNullException(StringLookup.LoadString(-1634215541));
		}

		ExpectElement(reader, StringLookup.LoadString(-1634215525));
		SetCount(ReadIntAttribute(reader, StringLookup.LoadString(-1634221003), null));
		SetLabel(ReadStringAttribute(reader, StringLookup.LoadString(-1634216275), true));
		// Delay and stride get 0 and 1 as their last argument, the same values the default
		// constructor sets.
		SetDelay(ReadIntAttribute(reader, StringLookup.LoadString(-1634220193), 0));
		SetStride(ReadIntAttribute(reader, StringLookup.LoadString(-1634215604), 1));

		// Each matching child element builds a SettingEntry2 from the same reader and appends it,
		// so the channels keep the order of the document.
		ReadChildElements(reader, new Dictionary<string, Action>
		{
			{ StringLookup.LoadString(-1634215446), () => _channels.Add(new SettingEntry2(reader)) },
		});
	}

	public override void WriteXml(XmlWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException(StringLookup.LoadString(-1634215426));
		}

		writer.WriteStartElement(StringLookup.LoadString(-1634215525));
		WriteIntAttribute(writer, StringLookup.LoadString(-1634221003), GetCount());
		WriteIntAttribute(writer, StringLookup.LoadString(-1634220193), GetDelay());
		WriteIntAttribute(writer, StringLookup.LoadString(-1634215604), GetStride());
		WriteStringAttribute(writer, StringLookup.LoadString(-1634216275), GetLabel());
		// Channels are written after every attribute because XmlWriter only accepts attributes
		// before an element's child content.
		WriteObjects<SettingEntry2>(writer, GetChannels(), null);
		writer.WriteEndElement();
	}

	public int GetCount()
	{
		return _count;
	}

	public void SetCount(int value)
	{
		_count = value;
	}

	public int GetDelay()
	{
		return _delay;
	}

	public void SetDelay(int value)
	{
		_delay = value;
	}

	public string GetLabel()
	{
		return _label;
	}

	public void SetLabel(string value)
	{
		_label = value;
	}

	public int GetStride()
	{
		return _stride;
	}

	public void SetStride(int value)
	{
		_stride = value;
	}

	/// <summary>
	/// Returns the live list, not a copy; the exporter adds channels to a clip through it.
	/// </summary>
	public IList<SettingEntry2> GetChannels()
	{
		return _channels;
	}

	public override bool Equals(object obj)
	{
		AnimationClip other = obj as AnimationClip;
		if (ReferenceEquals(other, null))
		{
			return false;
		}

		// Labels are compared with string ==, which is ordinal and treats two nulls as equal.
		// Channels must match in count and in order.
		return other.GetCount() == GetCount()
			&& other.GetDelay() == GetDelay()
			&& other.GetLabel() == GetLabel()
			&& other.GetStride() == GetStride()
			&& SequenceEquals<SettingEntry2>(other.GetChannels(), GetChannels());
	}

	public override int GetHashCode()
	{
		// A null label hashes as the empty string so it does not throw. Because the parts are
		// combined with XOR, equal fields cancel: count 2 and delay 2 contribute 0.
		return GetCount() ^ GetDelay() ^ GetStride() ^ (GetLabel() ?? string.Empty).GetHashCode() ^ GetSequenceHash<SettingEntry2>(GetChannels());
	}

	public static bool operator ==(AnimationClip left, AnimationClip right)
	{
		// Two nulls compare equal, and null against a non-null clip compares unequal, without
		// calling Equals on null.
		if (ReferenceEquals(left, null))
		{
			return ReferenceEquals(right, null);
		}

		return left.Equals(right);
	}

	public static bool operator !=(AnimationClip left, AnimationClip right)
	{
		return !(left == right);
	}
}
