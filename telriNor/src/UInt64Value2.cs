/*
 * Wraps a 64-bit unsigned value for an evaluator. The value can be set directly, from a boxed
 * number, or by converting another EvalValue according to the kind it reports, and Clone copies
 * both the number and its value type.
 */
using System;

internal sealed class UInt64Value2 : EvalValue
{
    private ulong value;

    public ulong GetValue3()
    {
        return value;
    }

    public void SetValue(ulong newValue)
    {
        value = newValue;
    }

    public override object GetValue()
    {
        return GetValue3();
    }

    /// <summary>
    /// Boxed short, int and long are cast, so in the default unchecked context negatives wrap, e.g.
    /// -1 becomes 18446744073709551615. Float and double are truncated toward zero, e.g. 3.9
    /// becomes 3. Anything else goes through Convert.ToUInt64, which throws for unconvertible or
    /// out-of-range input.
    /// </summary>
    public override void SetValue(object newValue)
    {
        if (newValue is short)
        {
            SetValue((ulong)(short)newValue);
            return;
        }
        if (newValue is int)
        {
            SetValue((ulong)(int)newValue);
            return;
        }
        if (newValue is long)
        {
            SetValue((ulong)(long)newValue);
            return;
        }
        if (newValue is float)
        {
            SetValue((ulong)(float)newValue);
            return;
        }
        if (newValue is double)
        {
            SetValue((ulong)(double)newValue);
            return;
        }
        SetValue(Convert.ToUInt64(newValue));
    }

    public override EvalValue Clone()
    {
        UInt64Value2 copy = new UInt64Value2();
        copy.SetValue(value);
        copy.SetValueType(GetValueType());
        return copy;
    }

    public override ValueKind Evaluate()
    {
        return ValueKind.UInt64;
    }

    /// <summary>
    /// Overwrites this instance instead of creating a new one. It takes the other value's type,
    /// then casts the other value to the class that matches its reported kind to read its payload,
    /// so a kind and class that disagree throw InvalidCastException.
    /// </summary>
    public override EvalValue Combine(EvalValue other)
    {
        SetValueType(other.GetValueType());
        switch (other.Evaluate())
        {
            case ValueKind.Boolean:
                // Booleans become 0 or 1.
                SetValue(Convert.ToByte(((ByteValue)other).GetBoolean()));
                break;
            case ValueKind.UInt16:
                SetValue(((IndexOperand)other).GetValue5());
                break;
            case ValueKind.Int16:
                SetValue((ulong)((ShortValue)other).GetValue2());
                break;
            case ValueKind.Int32:
                SetValue((ulong)((Int32Value)other).GetValue7());
                break;
            case ValueKind.SByte:
                SetValue((ulong)((SByteVariant)other).GetSByte());
                break;
            case ValueKind.Char:
                SetValue(((IndexedValue)other).GetValue6());
                break;
            case ValueKind.UInt32:
                SetValue(((UIntValue)other).Value());
                break;
            case ValueKind.Int64:
                SetValue((ulong)((Int64Value)other).GetLong());
                break;
            case ValueKind.UInt64:
                SetValue(((UInt64Value2)other).GetValue3());
                break;
            case ValueKind.Enum:
                SetValue(Convert.ToUInt64(((UInt64Value)other).GetEnumValue()));
                break;
            case ValueKind.ObjectRef:
                SetValue((ulong)((ObjectRefValue)other).GetStoredValue());
                break;
            case ValueKind.IntPtr:
                // The native handle is widened to long first, then reinterpreted as unsigned.
                SetValue((ulong)(long)((NativeIntValue)other).GetHandle());
                break;
            case ValueKind.UIntPtr:
                SetValue((ulong)((NativeUIntValue)other).GetNativeValue());
                break;
            case ValueKind.Single:
                SetValue((ulong)((FloatValue)other).GetValue4());
                break;
            case ValueKind.Double:
                SetValue((ulong)((DoubleValue)other).ReadDouble());
                break;
            default:
                // An unlisted kind throws here, after the value type has already been replaced at
                // the start.
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }
}
