using System;

/// <summary>
/// Provides an evaluation value holding a native unsigned integer.
/// </summary>
internal sealed class NativeUIntValue : EvalValue
{
    #region Fields (1)

    /// <summary>
    /// The native value
    /// </summary>
    private UIntPtr pointer;

    #endregion Fields

    #region Methods (7)

    /// <summary>
    /// Gets the native value.
    /// </summary>
    public UIntPtr GetNativeValue()
    {
        return pointer;
    }

    /// <summary>
    /// Sets the native value.
    /// </summary>
    public void SetNativeValue(UIntPtr value)
    {
        pointer = value;
    }

    /// <summary>
    /// Clones this instance.
    /// </summary>
    /// <returns>A copy of this instance.</returns>
    public override EvalValue Clone()
    {
        NativeUIntValue t = new NativeUIntValue();
        t.SetNativeValue(pointer);
        // The clone carries the value type as well as the native value.
        t.SetValueType(GetValueType());
        return t;
    }

    /// <summary>
    /// Gets the data.
    /// </summary>
    /// <returns>The boxed native value.</returns>
    public override object GetValue()
    {
        return GetNativeValue();
    }

    /// <summary>
    /// Sets the data.
    /// </summary>
    /// <param name="data">The data.</param>
    public override void SetValue(object data)
    {
        // Data must be a boxed UIntPtr. Any other boxed type throws InvalidCastException, and null
        // throws NullReferenceException.
        SetNativeValue((UIntPtr)data);
    }

    /// <summary>
    /// Retrieves the value kind of this instance.
    /// </summary>
    /// <returns>An enumeration constant that identifies a value kind.</returns>
    public override ValueKind Evaluate()
    {
        return ValueKind.NativeUInt;
    }

    /// <summary>
    /// Copies the value of the specified object to this instance, converting it to a native unsigned integer.
    /// </summary>
    /// <param name="obj">The value to copy.</param>
    /// <returns>This instance.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Unsupported value kind.</exception>
    public override EvalValue Combine(EvalValue obj)
    {
        // The value type is copied before the switch, so it has already been replaced when an
        // unsupported kind throws.
        SetValueType(obj.GetValueType());

        switch (obj.Evaluate())
        {
            case ValueKind.NativeUInt:
                SetNativeValue(((NativeUIntValue)obj).GetNativeValue());
                break;
            case ValueKind.Index:
                // Converting through uint keeps the result within 32 bits.
                SetNativeValue((UIntPtr)(uint)((IndexOperand)obj).GetValue5());
                break;
            case ValueKind.Int32:
                // Going through ulong, a negative value becomes a 64-bit pattern (-1 gives
                // 0xFFFFFFFFFFFFFFFF). UIntPtr rejects that with OverflowException in a 32-bit
                // process.
                SetNativeValue((UIntPtr)(ulong)((Int32Value)obj).GetValue7());
                break;
            case ValueKind.Indexed:
                SetNativeValue((UIntPtr)(uint)((IndexedValue)obj).GetValue6());
                break;
            case ValueKind.UInt32:
                SetNativeValue((UIntPtr)((UIntValue)obj).Value());
                break;
            case ValueKind.Int64:
                // Values needing more than 32 bits, negatives included, throw OverflowException in
                // a 32-bit process.
                SetNativeValue((UIntPtr)(ulong)((Int64Value)obj).GetLong());
                break;
            case ValueKind.UInt64:
                SetNativeValue((UIntPtr)((UInt64Value2)obj).GetValue3());
                break;
            case ValueKind.ObjectRef:
                SetNativeValue((UIntPtr)((ObjectRefValue)obj).GetStoredValue());
                break;
            case ValueKind.Float:
                // Truncates toward zero: 3.7 gives 3.
                SetNativeValue((UIntPtr)(ulong)((FloatValue)obj).GetValue4());
                break;
            case ValueKind.Double:
                SetNativeValue((UIntPtr)(ulong)((DoubleValue)obj).ReadDouble());
                break;
            case ValueKind.Enum:
                // Convert.ToUInt64 throws OverflowException for a negative underlying value
                // instead of wrapping.
                SetNativeValue(new UIntPtr(Convert.ToUInt64((object)((UInt64Value)obj).GetEnumValue())));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    #endregion Methods
}
