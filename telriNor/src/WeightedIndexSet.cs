/*
 * Stores SettingEntry items, a column count, per-set sizes and a flat integer array; it reads them
 * from and writes them to XML and compares by value. BuildIndex turns the flat array into the
 * jagged Indices and Weights, taking the weights from a tracked item's body values. Until
 * BuildIndex runs, both are null.
 */
using System;
using System.Collections.Generic;
using System.Xml;

internal sealed class WeightedIndexSet : XmlDocumentBase
{
    private int[] _sizesSet, _idx;
    public int[][] Indices;
    public float[][] Weights;
    private int _count;
    private readonly IList<SettingEntry> _pointsPool = new List<SettingEntry>();

    public WeightedIndexSet()
    {
    }

    public WeightedIndexSet(XmlReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException("reader");

        ExpectElement(reader, StringLookup.LoadString(-1634213851));

        SetColumnCount(ReadIntAttribute(reader, StringLookup.LoadString(-1634221003), null));
        // The index array's length comes from SumSetsSize, which uses the sizes and the item
        // count. The sizes and items must therefore already be read when the index element's
        // action runs.
        ReadChildElements(reader, new Dictionary<string, Action>
                                  {
                                      { StringLookup.LoadString(-1634220772), () => GetItems().Add(new SettingEntry(reader)) },
                                      { StringLookup.LoadString(-1634213395), () => _sizesSet = ReadIntArray(reader, GetColumnCount()) },
                                      { StringLookup.LoadString(-1634213633), () => _idx = ReadIntArray(reader, SumSetsSize()) },
                                  });
    }


    /// <summary>
    /// Returns the total set size times the number of items, so sizes {2, 3} with 2 items gives 10;
    /// _sizesSet must already be set.
    /// </summary>
    private int SumSetsSize()
    {
        int sum = 0;
        for (int i = 0; i < _sizesSet.Length; i++)
            sum += _sizesSet[i];

        return sum * GetItems().Count;
    }


    public void BuildIndex(IList<ItemEntry> trackPool)
    {
        foreach (SettingEntry p in GetItems())
        {
            // Only items named "none" are used. Each one rebuilds Indices and Weights from scratch
            // with k back at 0, so when several items match, the last one's result is kept.
            if (p.GetName() != "none")
                continue;

            ItemEntry trackedPoint = ItemEntry.FindByName(trackPool, p.GetLabel());

            float[] allSetsP = trackedPoint.GetBody().ToArray();

            Indices = new int[_sizesSet.Length][];
            Weights = new float[_sizesSet.Length][];

            int k = 0;
            for (int i = 0; i < _sizesSet.Length; i++)
            {
                Indices[i] = new int[_sizesSet[i]];
                Weights[i] = new float[_sizesSet[i]];

                // The flat array is consumed in pairs: the first value is stored as the index, and
                // the second is a position in the tracked body values whose entry becomes the
                // weight. An array starting {4, 7} gives Indices[0][0] = 4 and Weights[0][0] =
                // allSetsP[7].
                for (int j = 0; j < _sizesSet[i]; j++)
                {
                    Indices[i][j] = _idx[k++];
                    Weights[i][j] = allSetsP[_idx[k++]];
                }
            }
        }
    }

    #region Serialization

    public override void WriteXml(XmlWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException("writer");

        writer.WriteStartElement(StringLookup.LoadString(-1634213851));
        WriteIntAttribute(writer, StringLookup.LoadString(-1634221003), GetColumnCount());
        WriteObjects(writer, GetItems(), null);
        // Sizes, then the flat data, in the order the reader needs them.
        if (_sizesSet != null)
            writer.WriteElementString(StringLookup.LoadString(-1634213395), string.Join(" ", _sizesSet));
        if (_idx != null)
            writer.WriteElementString(StringLookup.LoadString(-1634213633), string.Join(" ", _idx));
        writer.WriteEndElement();
    }

    #endregion

    public int GetColumnCount()
    {
        return _count;
    }

    public void SetColumnCount(int count)
    {
        _count = count;
    }

    public IList<SettingEntry> GetItems()
    {
        return _pointsPool;
    }

    #region Equality

    public override bool Equals(object obj)
    {
        WeightedIndexSet other = obj as WeightedIndexSet;
        if (object.ReferenceEquals(other, null))
            return false;

        // Indices and Weights are left out, so two sets with equal stored data compare equal
        // whether or not BuildIndex has run.
        return
            other.GetColumnCount() == GetColumnCount() &&
            SequenceEquals(other.GetItems(), GetItems()) &&
            SequenceEquals(other._idx, _idx) &&
            SequenceEquals(other._sizesSet, _sizesSet);
    }

    public override int GetHashCode()
    {
        return
            GetColumnCount().GetHashCode() ^
            GetSequenceHash(GetItems()) ^
            GetSequenceHash(_sizesSet) ^
            GetSequenceHash(_idx);
    }

    public static bool operator ==(WeightedIndexSet left, WeightedIndexSet right)
    {
        if (object.ReferenceEquals(left, null))
            return object.ReferenceEquals(right, null);

        return left.Equals(right);
    }

    public static bool operator !=(WeightedIndexSet left, WeightedIndexSet right)
    {
        return !(left == right);
    }

    #endregion
}
