/*
 * A last-in-first-out stack backed by a growable array, whose top is always storage[length - 1].
 * Push doubles the array when it is full, Pop and Clear blank the slots they vacate, and
 * TrimExcess shrinks the array on request. Every mutation except a TrimExcess that does not shrink
 * bumps version. StackEnumerator captures that counter and throws if the stack changes while it
 * walks. Enumeration, ToArray and both copy methods all yield elements top first, the reverse of
 * push order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

internal sealed class ArrayStack<T> : IEnumerable<T>, ICollection
{
    private const double DefaultTrimFactor = 0.9;
    private const int DefaultCapacity = 4;

    /// <summary>
    /// The default constructor points every new stack here, but the first Push sees length ==
    /// storage.Length and swaps in a fresh array, so this shared array is never written.
    /// </summary>
    private static T[] EmptyStorage = new T[0];

    private T[] storage;
    private int length;
    private int version;
    [NonSerialized]
    private object syncRoot;

    public ArrayStack()
    {
        storage = EmptyStorage;
        length = 0;
        version = 0;
    }

    #region Construction sugar

    public ArrayStack(int capacity)
    {
        // Zero is accepted and gives an empty array, which Push grows to DefaultCapacity on first
        // use.
        if (capacity < 0) throw new ArgumentOutOfRangeException(StringLookup.dun(-1634220944), StringLookup.dun(-1634221259));
        storage = new T[capacity];
        length = 0;
        version = 0;
    }

    public ArrayStack(IEnumerable<T> collection)
    {
        if (collection == null) throw new ArgumentNullException(StringLookup.dun(-1634221312));
        // An ICollection<T> is block-copied in its own order and other sequences are pushed one by
        // one, so in both cases the last element enumerated becomes the top.
        ICollection<T> c = collection as ICollection<T>;
        if (c != null)
        {
            int count = c.Count;
            storage = new T[count];
            c.CopyTo(storage, 0);
            length = count;
        }
        else
        {
            length = 0;
            storage = new T[DefaultCapacity];
            foreach (T item in collection)
            {
                Push(item);
            }
        }
    }
    #endregion

    #region Properties

    // For System.Collections.Generic (ICollection<T>, IReadOnlyCollection<T>)
    public int Count { get { return length; } }

    bool ICollection.IsSynchronized { get { return false; } }

    object ICollection.SyncRoot
    {
        get
        {
            if (syncRoot == null)
            {
                // Only the first thread to find the field null installs its object, so all callers
                // get the same instance.
                Interlocked.CompareExchange(ref syncRoot, new object(), null);
            }
            return syncRoot;
        }
    }

    /// <returns>Current element, the top of this stack. Throws if the stack is empty.</returns>
    public T Peek()
    {
        if (length == 0) throw new InvalidOperationException(StringLookup.dun(-1634221527));
        return storage[length - 1];
    }
    #endregion

    #region Public methods

    public void Clear()
    {
        // Only the used slots can hold references, so clearing 0..length releases them without
        // touching spare capacity.
        Array.Clear(storage, 0, length);
        length = 0;
        version++;
    }

    public bool Contains(T item)
    {
        int index = length;
        EqualityComparer<T> comparer = EqualityComparer<T>.Default;
        // Scans from top to bottom and stops at the first match; a null item matches only null
        // slots, and the comparer never sees a null.
        while (index-- > 0)
        {
            if (item == null)
            {
                if (storage[index] == null) return true;
            }
            else if (storage[index] != null && comparer.Equals(storage[index], item))
            {
                return true;
            }
        }
        return false;
    }

    // Copies the elements to the array starting with the top of this stack
    public void CopyReversedTo(T[] array, int arrayIndex)
    {
        if (array == null) throw new ArgumentNullException(StringLookup.dun(-1634221295));
        if (arrayIndex < 0 || arrayIndex > array.Length)
            throw new ArgumentOutOfRangeException(StringLookup.dun(-1634221211), StringLookup.dun(-1634221198));
        if (array.Length - arrayIndex < length) throw new ArgumentException(StringLookup.dun(-1634221152));
        // Copies bottom-first and then reverses the target range, so array[arrayIndex] is the top:
        // pushes of 1, 2, 3 leave storage [1, 2, 3] and produce [3, 2, 1].
        Array.Copy(storage, 0, array, arrayIndex, length);
        Array.Reverse(array, arrayIndex, length);
    }

    void ICollection.CopyTo(Array array, int arrayIndex)
    {
        if (array == null) throw new ArgumentNullException(StringLookup.dun(-1634221295));
        if (array.Rank != 1) throw new ArgumentException(StringLookup.dun(-1634221126));
        if (array.GetLowerBound(0) != 0) throw new ArgumentException(StringLookup.dun(-1634221159));
        if (arrayIndex < 0 || arrayIndex > array.Length)
            throw new ArgumentOutOfRangeException(StringLookup.dun(-1634221211), StringLookup.dun(-1634221059));
        if (array.Length - arrayIndex < length) throw new ArgumentException(StringLookup.dun(-1634220999));
        try
        {
            Array.Copy(storage, 0, array, arrayIndex, length);
            Array.Reverse(array, arrayIndex, length);
        }
        catch (ArrayTypeMismatchException)
        {
            throw new ArgumentException(StringLookup.dun(-1634221111));
        }
    }

    public StackEnumerator Enumerate()
    {
        return new StackEnumerator(this);
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
        return new StackEnumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return new StackEnumerator(this);
    }

    // Shrinks the storage to the current count when less than 90% of it is in use
    public void TrimExcess()
    {
        // Truncation sets the cut-off: with 10 slots the threshold is 9, so 8 elements shrink the
        // array to 8 and 9 elements do not; with 4 slots it is 3.
        int threshold = (int)(storage.Length * DefaultTrimFactor);
        if (length < threshold)
        {
            T[] trimmed = new T[length];
            Array.Copy(storage, 0, trimmed, 0, length);
            storage = trimmed;
            version++;
        }
    }

    public T Pop()
    {
        if (length == 0) throw new InvalidOperationException(StringLookup.dun(-1634221527));
        version++;
        // Pre-decrement reads the top slot, which is then reset so the array no longer holds the
        // popped value.
        T item = storage[--length];
        storage[length] = default(T);
        return item;
    }

    public void Push(T item)
    {
        if (length == storage.Length)
        {
            // Capacity doubles, starting at DefaultCapacity from a zero-length array: 0 to 4, 4 to
            // 8, 8 to 16.
            T[] newStorage = new T[storage.Length == 0 ? DefaultCapacity : 2 * storage.Length];
            Array.Copy(storage, 0, newStorage, 0, length);
            storage = newStorage;
        }
        storage[length++] = item;
        version++;
    }

    // Returns a T[] Array that contains the copy of all elements within this Stack
    public T[] ToArray()
    {
        T[] objArray = new T[length];
        for (int i = 0; i < length; i++)
        {
            // Index 0 receives the most recently pushed element, matching the enumeration order.
            objArray[i] = storage[length - i - 1];
        }
        return objArray;
    }
    #endregion

    /// <summary>
    /// index is -2 before the first MoveNext, -1 after the end or Dispose, and otherwise the slot
    /// of current; each struct copy keeps its own position.
    /// </summary>
    public struct StackEnumerator : IEnumerator<T>
    {
        private ArrayStack<T> stack;
        private int index;
        private int version;
        private T current;

        internal StackEnumerator(ArrayStack<T> stack)
        {
            this.stack = stack;
            version = this.stack.version;
            index = -2;
            current = default(T);
        }

        public void Dispose()
        {
            index = -1;
        }

        public bool MoveNext()
        {
            // The version test runs before the end test, so even a finished enumerator throws once
            // the stack has changed.
            if (version != stack.version) throw new InvalidOperationException(StringLookup.dun(-1634221840));
            bool result;
            // With length 2 the first call reads slot 1 and the next reads slot 0. The third drops
            // index to -1, clears current and returns false, and the branch below keeps returning
            // false after that.
            if (index == -2)
            {
                index = stack.length - 1;
                result = index >= 0;
                if (result)
                {
                    current = stack.storage[index];
                }
                return result;
            }
            if (index == -1)
            {
                return false;
            }
            result = --index >= 0;
            if (result)
            {
                current = stack.storage[index];
            }
            else
            {
                current = default(T);
            }
            return result;
        }

        public T Current
        {
            get
            {
                if (index == -2) throw new InvalidOperationException(StringLookup.dun(-1634221880));
                if (index == -1) throw new InvalidOperationException(StringLookup.dun(-1634221275));
                return current;
            }
        }

        object IEnumerator.Current
        {
            get
            {
                if (index == -2) throw new InvalidOperationException(StringLookup.dun(-1634221880));
                if (index == -1) throw new InvalidOperationException(StringLookup.dun(-1634221275));
                return current;
            }
        }

        void IEnumerator.Reset()
        {
            if (version != stack.version) throw new InvalidOperationException(StringLookup.dun(-1634221840));
            index = -2;
            current = default(T);
        }
    }
}
