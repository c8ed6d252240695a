/*
 * Wraps a uint reported as ValueKind.UInt32. SetValue(object) narrows boxed numbers to uint.
 * Combine overwrites this value from another EvalValue according to that value's kind, and Clone
 * copies both the number and the value type.
 */
using System;

internal sealed class UIntValue : EvalValue
{
    private uint _value;

    public uint Value()
    {
        return _value;
    }

    public void SetValue(uint value)
    {
        _value = value;
    }

    public override object GetValue()
    {
        return Value();
    }

    public override void SetValue(object value)
    {
        // Unless compiled as checked, integer casts wrap: the int −1 becomes 4294967295, and the
        // long 4294967296 becomes 0.
        if (value is short)
        {
            SetValue((uint)(short)value);
            return;
        }
        if (value is int)
        {
            SetValue((uint)(int)value);
            return;
        }
        if (value is long)
        {
            SetValue((uint)(long)value);
            return;
        }
        if (value is ulong)
        {
            SetValue((uint)(ulong)value);
            return;
        }
        // Floating values truncate toward zero, so 3.9 becomes 3. For negative or too-large
        // values, the language leaves the unchecked result unspecified.
        if (value is float)
        {
            SetValue((uint)(float)value);
            return;
        }
        if (value is double)
        {
            SetValue((uint)(double)value);
            return;
        }
        // Any other type, such as byte, string or bool, goes through Convert.ToUInt32, which
        // throws OverflowException when out of range and gives 0 for null.
        SetValue(Convert.ToUInt32(value));
    }

    public override EvalValue Clone()
    {
        UIntValue copy = new UIntValue();
        copy.SetValue(_value);
        // The copy is independent, with the same number and value type.
        copy.SetValueType(GetValueType());
        return copy;
    }

    public override ValueKind Evaluate()
    {
        return ValueKind.UInt32;
    }

    public override EvalValue Combine(EvalValue other)
    {
        // Takes the other value's type first, then overwrites this instance's number and returns
        // this rather than a new value.
        SetValueType(other.GetValueType());
        // Each case casts other to the class for its reported kind, so a kind that doesn't match
        // the concrete class throws InvalidCastException. Kinds not listed throw
        // ArgumentOutOfRangeException after the value type has already been changed.
        switch (other.Evaluate())
        {
            case ValueKind.Byte:
                SetValue(Convert.ToByte(((ByteValue)other).GetBoolean()));
                break;
            case ValueKind.UInt16:
                SetValue(((IndexOperand)other).GetValue5());
                break;
            case ValueKind.Int16:
                SetValue((uint)((ShortValue)other).GetValue2());
                break;
            case ValueKind.Int32:
                SetValue((uint)((Int32Value)other).GetValue7());
                break;
            case ValueKind.SByte:
                SetValue((uint)((SByteVariant)other).GetSByte());
                break;
            case ValueKind.Char:
                SetValue(((IndexedValue)other).GetValue6());
                break;
            case ValueKind.UInt32:
                SetValue(((UIntValue)other).Value());
                break;
            case ValueKind.Int64:
                SetValue((uint)((Int64Value)other).GetLong());
                break;
            case ValueKind.UInt64:
                SetValue((uint)((UInt64Value2)other).GetValue3());
                break;
            case ValueKind.Enum:
                SetValue(Convert.ToUInt32((object)((UInt64Value)other).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetValue((uint)((ObjectRefValue)other).GetStoredValue());
                break;
            case ValueKind.IntPtr:
                SetValue((uint)(int)((NativeIntValue)other).GetHandle());
                break;
            case ValueKind.UIntPtr:
                SetValue((uint)((NativeUIntValue)other).GetNativeValue());
                break;
            case ValueKind.Single:
                SetValue((uint)((FloatValue)other).GetValue4());
                break;
            case ValueKind.Double:
                SetValue((uint)((DoubleValue)other).ReadDouble());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }
}
