/*
 * Holds a 16-bit unsigned number as one kind of EvalValue. It can be set from an object, cloned
 * together with its value type, or overwritten from any other EvalValue through Combine, which
 * converts the other's number to ushort according to the kind that value reports.
 */
using System;

internal sealed class IndexedValue : EvalValue
{
    private ushort value;

    public ushort GetValue6()
    {
        return value;
    }

    public void SetValue(ushort value)
    {
        this.value = value;
    }

    public override object GetValue()
    {
        return GetValue6();
    }

    /// <summary>
    /// Signed, wider and floating-point inputs are narrowed with explicit casts, which in an
    /// unchecked context keep the low 16 bits (int -1 becomes 65535, int 70000 becomes 4464);
    /// floating-point values outside the ushort range have no defined result there.
    /// </summary>
    public override void SetValue(object value)
    {
        if (value is short)
        {
            SetValue((ushort)(short)value);
            return;
        }
        if (value is int)
        {
            SetValue((ushort)(int)value);
            return;
        }
        if (value is long)
        {
            SetValue((ushort)(long)value);
            return;
        }
        if (value is uint)
        {
            SetValue((ushort)(uint)value);
            return;
        }
        if (value is ulong)
        {
            SetValue((ushort)(ulong)value);
            return;
        }
        if (value is float)
        {
            SetValue((ushort)(float)value);
            return;
        }
        if (value is double)
        {
            SetValue((ushort)(double)value);
            return;
        }
        // Every other type, such as byte, string or decimal, goes through Convert.ToUInt16, which
        // throws on values that are out of range or not convertible.
        SetValue(Convert.ToUInt16(value));
    }

    public override EvalValue Clone()
    {
        IndexedValue copy = new IndexedValue();
        copy.SetValue(value);
        copy.SetValueType(GetValueType());
        return copy;
    }

    public override ValueKind Evaluate()
    {
        return ValueKind.UInt16;
    }

    /// <summary>
    /// Takes the other operand's value type, reads its number through the concrete class that
    /// matches its Evaluate result, stores it here and returns this instance, not a new one.
    /// </summary>
    public override EvalValue Combine(EvalValue other)
    {
        SetValueType(other.GetValueType());

        switch (other.Evaluate())
        {
            // A boolean becomes 0 or 1.
            case ValueKind.Boolean:
                SetValue(Convert.ToByte(((ByteValue)other).GetBoolean()));
                break;
            case ValueKind.Char:
                SetValue(((IndexOperand)other).GetValue5());
                break;
            case ValueKind.Int16:
                SetValue((ushort)((ShortValue)other).GetValue2());
                break;
            case ValueKind.Int32:
                SetValue((ushort)((Int32Value)other).GetValue7());
                break;
            case ValueKind.SByte:
                SetValue((ushort)((SByteVariant)other).GetSByte());
                break;
            case ValueKind.UInt16:
                SetValue(((IndexedValue)other).GetValue6());
                break;
            case ValueKind.UInt32:
                SetValue((ushort)((UIntValue)other).Value());
                break;
            case ValueKind.Int64:
                SetValue((ushort)((Int64Value)other).GetLong());
                break;
            case ValueKind.UInt64:
                SetValue((ushort)((UInt64Value2)other).GetValue3());
                break;
            case ValueKind.Enum:
                SetValue(Convert.ToUInt16((object)((UInt64Value)other).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetValue((ushort)((ObjectRefValue)other).GetStoredValue());
                break;
            case ValueKind.IntPtr:
                SetValue((ushort)(int)((NativeIntValue)other).GetHandle());
                break;
            case ValueKind.UIntPtr:
                SetValue((ushort)(uint)((NativeUIntValue)other).GetNativeValue());
                break;
            case ValueKind.Single:
                SetValue((ushort)((FloatValue)other).GetValue4());
                break;
            case ValueKind.Double:
                SetValue((ushort)((DoubleValue)other).ReadDouble());
                break;
            // An unlisted kind throws ArgumentOutOfRangeException after the value type has already
            // been copied.
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
