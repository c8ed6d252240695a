/*
 * Implements a growable vector of doubles backed by a single array. It provides norms, sums,
 * element-wise arithmetic, scalar scaling, slicing and formatting, plus the non-generic IList and
 * ICollection contracts. Binary operators and the copy constructor allocate a fresh array, while
 * GetArray hands out the live backing array. Add, Insert and RemoveAt build a new array and swap
 * it into the data field, so anything obtained earlier from GetArray, SyncRoot or GetEnumerator
 * keeps the old storage.
 */
namespace telriNor.Optimization
{
    using System;
    using System.Collections;
    using System.Text;

    [Serializable]
    [System.Reflection.DefaultMember("Item")]
    public sealed class DoubleVector : ICollection, IList, ICloneable, IFormattable
    {
        /// <summary>
        /// This is the backing storage, and its length is the vector's length. It is internal so
        /// the operators and conversions here can use it directly.
        /// </summary>
        internal Double[] data;

        public DoubleVector(int length)
        {
            // Zero or negative lengths are rejected here. The array and IList constructors still
            // accept empty input, and RemoveAt can shrink a vector to length 0.
            if (length < 1)
                throw new ArgumentException("Length cannot be less than 1. Please specify a valid length for this vector", "length");

            data = new Double[length];
        }

        public DoubleVector(int length, Double initialValue)
        {
            if (length < 1)
                throw new ArgumentException("Length cannot be less than 1. Please specify a valid length for this vector", "length");

            data = new Double[length];
            for (int i = 0; i < data.Length; i++)
                data[i] = initialValue;
        }

        /// <summary>
        /// Copies element by element, so later changes to the caller's array do not affect the
        /// vector.
        /// </summary>
        public DoubleVector(Double[] values)
        {
            if (values == null)
                throw new ArgumentNullException("values");

            data = new Double[values.Length];
            for (int i = 0; i < values.Length; i++)
                data[i] = values[i];
        }

        /// <summary>
        /// Each element is unboxed with a cast to double, so the list must hold boxed doubles. A
        /// boxed int or float throws InvalidCastException, and a null element throws
        /// NullReferenceException.
        /// </summary>
        public DoubleVector(IList values)
        {
            if (values == null)
                throw new ArgumentNullException("values");

            data = new Double[values.Count];
            for (int i = 0; i < values.Count; i++)
                data[i] = (double)values[i];
        }

        public DoubleVector(DoubleVector vector)
        {
            if (vector == null)
                throw new ArgumentNullException("vector");

            data = new Double[vector.data.Length];
            Array.Copy(vector.data, 0, data, 0, data.Length);
        }

        public int GetLength() { return data.Length; }

        public Double GetElement(int index) { return data[index]; }

        public void SetElement(int index, Double value) { data[index] = value; }

        /// <summary>
        /// Vectors are equal only when their lengths match and every pair of elements compares
        /// equal with ==; no tolerance is applied.
        /// </summary>
        public override bool Equals(object obj)
        {
            DoubleVector other = obj as DoubleVector;

            if (other == null) 
                return false;

            if (data.Length != other.data.Length)
                return false;

            for (int i = 0; i < data.Length; i++)
                if (data[i] != other.data[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Truncates the Euclidean norm to an int: [3, 4] has norm 5 and hashes to 5. Equal vectors
        /// have equal norms and so equal hashes, and any vector with norm below 1 hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)Norm();
        }

        /// <summary>
        /// Returns the backing array itself, so writes through it change this vector until the next
        /// Add, Insert or RemoveAt replaces the array. ToArray returns an independent copy instead.
        /// </summary>
        public Double[] GetArray() { return data; }

        public Double[] ToArray()
        {
            Double[] array = new Double[data.Length];
            Array.Copy(data, array, data.Length);
            return array;
        }

        /// <summary>
        /// Both bounds are inclusive and must lie inside the vector. On 10, 20, 30, 40,
        /// Subvector(1, 2) gives count 2 - 1 + 1 = 2 and returns 20, 30.
        /// </summary>
        public DoubleVector Subvector(int d1, int d2)
        {
            if (d1 > d2)
                throw new ArgumentException("The second argument cannot be less than the first argument");
            if (d1 < 0 || d2 < 0 || d1 >= GetLength() || d2 >= GetLength())
                throw new ArgumentException("Invalid arguments specified");

            int count = d2 - d1 + 1;
            DoubleVector vout = new DoubleVector(count);

            for (int i = 0; i < count; i++)
                vout.SetElement(i, GetElement(i + d1));

            return vout;
        }

        /// <summary>
        /// Array.Copy widens each float to double. A null array converts to null, while an empty
        /// array throws ArgumentException from the length constructor.
        /// </summary>
        public static implicit operator DoubleVector(float[] array)
        {
            if (array == null)
                return null;

            DoubleVector v = new DoubleVector(array.Length);
            Array.Copy(array, v.data, array.Length);
            return v;
        }

        public static DoubleVector FromFloatArray(float[] array)
        {
            if (array == null)
                return null;

            DoubleVector v = new DoubleVector(array.Length);
            Array.Copy(array, v.data, array.Length);
            return v;
        }

        /// <summary>
        /// This goes through the copying constructor, so unlike the float[] conversion a null array
        /// throws ArgumentNullException and an empty array yields a zero-length vector.
        /// </summary>
        public static implicit operator DoubleVector(double[] array)
        {
            return new DoubleVector(array);
        }

        public static DoubleVector FromDoubleArray(double[] array)
        {
            return new DoubleVector(array);
        }

        /// <summary>
        /// This is the Euclidean length, the square root of the sum of squares: [3, 4] gives sqrt(9
        /// + 16) = 5.
        /// </summary>
        public Double Norm()
        {
            Double norm = 0;

            for (int i = 0; i < data.Length; i++)
                norm += data[i] * data[i];

            norm = Math.Sqrt(norm);
            return norm;
        }

        /// <summary>
        /// Computes (sum of |x_i|^p)^(1/p). A p of 0 is routed to the infinity norm, and a negative
        /// p is replaced by its absolute value. For 3, -4: p = 1 gives 7, and p = -2 gives 5.
        /// </summary>
        public Double PNorm(double p)
        {
            if (p == 0) return InfinityNorm();

            if (p < 0)
                p = -p;

            double retValue = 0;
            for (int i = 0; i < data.Length; i++)
                retValue += Math.Pow(Math.Abs(data[i]), p);

            return Math.Pow(retValue, 1.0 / p);
        }

        public Double InfinityNorm()
        {
            // Starting from 0 means an empty vector yields 0. Otherwise the result is the largest
            // absolute element, e.g. 4 for 3, -4.
            Double maxValue = 0;

            for (int i = 0; i < data.Length; i++)
            {
                double absValue = Math.Abs(data[i]);
                if (absValue > maxValue)
                    maxValue = absValue;
            }

            return maxValue;
        }

        public Double Sum()
        {
            Double retValue = 0;

            for (int i = 0; i < data.Length; i++)
                retValue += data[i];

            return retValue;
        }

        /// <summary>
        /// The result takes its length from vector1. vector2 must be at least as long or indexing
        /// throws IndexOutOfRangeException, and any extra elements of vector2 are ignored. The copy
        /// only allocates the result, whose values are then overwritten.
        /// </summary>
        public static DoubleVector operator -(DoubleVector vector1, DoubleVector vector2)
        {
            DoubleVector differenceVector = new DoubleVector(vector1);

            for (int i = 0; i < differenceVector.GetCount(); i++)
                differenceVector.data[i] = vector1.data[i] - vector2.data[i];

            return differenceVector;
        }

        /// <summary>
        /// Uses the same length rule as subtraction: the result is sized by vector1, and vector2 is
        /// read at the same indices.
        /// </summary>
        public static DoubleVector operator +(DoubleVector vector1, DoubleVector vector2)
        {
            DoubleVector sumVector = new DoubleVector(vector1);

            for (int i = 0; i < sumVector.GetCount(); i++)
                sumVector.data[i] = vector1.data[i] + vector2.data[i];

            return sumVector;
        }

        /// <summary>
        /// Returns the same instance rather than a copy, so changes to the result also change the
        /// operand.
        /// </summary>
        public static DoubleVector operator +(DoubleVector vector)
        {
            return vector;
        }

        /// <summary>
        /// The scalar-times-vector operator, the vector-times-scalar operator and Multiply all end
        /// up here, producing a new vector.
        /// </summary>
        public static DoubleVector operator *(Double scalar, DoubleVector vector)
        {
            DoubleVector prodVector = new DoubleVector(vector);

            for (int i = 0; i < vector.data.Length; i++)
                prodVector.data[i] = scalar * vector.data[i];

            return prodVector;
        }

        public static DoubleVector Multiply(Double scalar, DoubleVector vector)
        {
            return scalar * vector;
        }

        public static DoubleVector operator *(DoubleVector vector, Double scalar)
        {
            return scalar * vector;
        }

        /// <summary>
        /// Follows IEEE division, so a zero scalar gives infinities, or NaN for zero elements,
        /// without throwing.
        /// </summary>
        public static DoubleVector operator /(DoubleVector vector, Double scalar)
        {
            DoubleVector quotientVector = new DoubleVector(vector);
            for (int i = 0; i < vector.data.Length; i++)
                quotientVector.SetElement(i, vector.data[i] / scalar);
            return quotientVector;
        }

        public static DoubleVector Divide(DoubleVector vector, Double scalar)
        {
            return vector / scalar;
        }
 
        public DoubleVector CloneVector()
        {
            return new DoubleVector(this);
        }

        #region Object Interface
        object ICloneable.Clone() { return CloneVector(); }
        public override string ToString() { return ToString(null, null); }
        public string ToStringFormat(string format) { return ToString(format, null); }
        public string ToStringWithProvider(IFormatProvider provider) { return ToString(null, provider); }

        /// <summary>
        /// Writes the length in brackets, then the elements separated by commas with no spaces: the
        /// vector 1.5, 2, 3 formats as "[3] 1.5,2,3". format and provider are passed to each
        /// element's ToString.
        /// </summary>
        public string ToString(string format, IFormatProvider provider)
        {
            StringBuilder builder = new StringBuilder("[");

            builder.Append(data.Length).Append("] ");

            for (int j = 0; j < data.Length; j++)
            {
                builder.Append(data[j].ToString(format, provider));

                if (j != data.Length - 1)
                    builder.Append(",");
            }
                     
            return builder.ToString();
        }
        #endregion

        #region ICollection, IList Interfaces
        /// <summary>
        /// Enumerates the current backing array, boxing each double. An enumerator taken before a
        /// resize keeps walking the old array.
        /// </summary>
        public IEnumerator GetEnumerator() { return data.GetEnumerator(); }

        public int GetCount() { return GetLength(); }

        int ICollection.Count { get { return GetCount(); } }

        public bool IsDataSynchronized() { return data.IsSynchronized; }

        bool ICollection.IsSynchronized { get { return IsDataSynchronized(); } }

        /// <summary>
        /// Taken from the current backing array, so the sync object changes whenever Add, Insert or
        /// RemoveAt replaces the array.
        /// </summary>
        object ICollection.SyncRoot { get { return data.SyncRoot; } }

        public void CopyDataTo(Array array, int index) { data.CopyTo(array, index); }

        void ICollection.CopyTo(Array array, int index) { CopyDataTo(array, index); }

        /// <summary>
        /// Reports a variable size because Add, Insert, Remove and RemoveAt change the length by
        /// reallocating.
        /// </summary>
        public bool IsFixedSize { get { return false; } }

        public bool IsReadOnly { get { return false; } }

        object IList.this[int index]
        {
            get { return GetElement(index); }
            set { SetElement(index, (Double)value); }
        }

        /// <summary>
        /// Copies into an array one element longer and puts the value in the last slot, so each
        /// call costs O(n); it returns the new element's index. The value must be a boxed double.
        /// </summary>
        public int Add(object value)
        {
            Double[] retVector = new Double[data.Length + 1];
            int retIndex = retVector.Length - 1;
            Array.Copy(data, retVector, data.Length); retVector[retIndex] = (Double)value;
            data = retVector;
            return retIndex;
        }

        /// <summary>
        /// Zeroes every element but keeps the length.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < data.Length; i++)
                data[i] = 0;
        }

        /// <summary>
        /// Comparison is exact ==. The cast is evaluated per element, so on an empty vector a value
        /// of another type does not throw.
        /// </summary>
        public bool Contains(object value)
        {
            for (int i = 0; i < data.Length; i++)
                if (data[i] == (Double)value)
                    return true;

            return false;
        }

        public int IndexOf(object value)
        {
            for (int i = 0; i < data.Length; i++)
                if (data[i] == (Double)value)
                    return i;

            return -1;
        }

        /// <summary>
        /// An index equal to the length appends. The elements before index are copied, the value is
        /// placed, and the rest shift one right: inserting 9.0 at index 1 into 1, 2, 3 gives 1, 9,
        /// 2, 3.
        /// </summary>
        public void Insert(int index, object value)
        {
            if (index > data.Length)
                throw new ArgumentOutOfRangeException("index");

            Double[] retVector = new Double[data.Length + 1];
            Array.Copy(data, retVector, index);
            retVector[index] = (Double)value;
            Array.Copy(data, index, retVector, index + 1, data.Length - index);
            data = retVector;
        }

        /// <summary>
        /// Removes only the first match found by IndexOf; a value that is absent leaves the vector
        /// unchanged.
        /// </summary>
        public void Remove(object value)
        {
            int index = IndexOf(value);

            if (index == -1)
                return;

            RemoveAt(index);
        }

        /// <summary>
        /// Copies the elements before index, then the elements after it shifted left one place.
        /// Removing index 1 from 1, 2, 3 keeps 1 and moves 3 into slot 1, giving 1, 3. Removing the
        /// only element leaves a zero-length vector.
        /// </summary>
        public void RemoveAt(int index)
        {
            if (index >= data.Length)
                throw new ArgumentOutOfRangeException("index");

            Double[] retVector = new Double[data.Length - 1];

            Array.Copy(data, retVector, index);

            if (index < data.Length)
                Array.Copy(data, index + 1, retVector, index, retVector.Length - index);

            data = retVector;
        }
        #endregion
    }
}
