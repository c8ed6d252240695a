/*
 * Holds a single byte as an evaluation value whose kind is always Byte. SetValue(object) narrows
 * numeric objects with casts and falls back to Convert.ToByte. Combine copies the source's value
 * type and converts the source's value according to the kind that source reports.
 */
using System;

internal sealed class IndexOperand : EvalValue
{
    private byte state;

    public byte GetValue5()
    {
        return state;
    }

    public void SetValue(byte v)
    {
        state = v;
    }

    /// <summary>
    /// The copy carries both the byte and the value type.
    /// </summary>
    public override EvalValue Clone()
    {
        IndexOperand operand = new IndexOperand();
        operand.SetValue(state);
        operand.SetValueType(GetValueType());

        return operand;
    }

    public override object GetValue()
    {
        return GetValue5();
    }

    public override void SetValue(object value)
    {
        // In the default unchecked context, integer casts keep the low eight bits, so int 300
        // becomes 44 and -1 becomes 255; float and double casts drop the fraction, so 3.7 becomes
        // 3.
        if (value is short) { SetValue((byte)(short)value); }
        else if (value is int) { SetValue((byte)(int)value); }
        else if (value is long) { SetValue((byte)(long)value); }
        else if (value is ushort) { SetValue((byte)(ushort)value); }
        else if (value is uint) { SetValue((byte)(uint)value); }
        else if (value is ulong) { SetValue((byte)(ulong)value); }
        else if (value is float) { SetValue((byte)(float)value); }
        else if (value is double) { SetValue((byte)(double)value); }
        else
        {
            // Other types, such as byte, bool, decimal or string, go through Convert.ToByte, which
            // throws OverflowException for values outside 0..255 and returns 0 for null.
            SetValue(Convert.ToByte(value));
        }
    }

    public override ValueKind Evaluate()
    {
        return ValueKind.Byte;
    }

    public override EvalValue Combine(EvalValue src)
    {
        SetValueType(src.GetValueType());
        // Each kind is matched to one concrete value class; a source that reports a kind but
        // belongs to another class throws InvalidCastException.
        switch (src.Evaluate())
        {
            case ValueKind.Boolean:
                // true becomes 1 and false becomes 0.
                SetValue(Convert.ToByte(((ByteValue)src).GetBoolean()));
                break;
            case ValueKind.Byte:
                SetValue(((IndexOperand)src).GetValue5());
                break;
            case ValueKind.Int16:
                SetValue((byte)((ShortValue)src).GetValue2());
                break;
            case ValueKind.Int32:
                SetValue((byte)((Int32Value)src).GetValue7());
                break;
            case ValueKind.Int64:
                SetValue((byte)((Int64Value)src).GetLong());
                break;
            case ValueKind.SByte:
                SetValue((byte)((SByteVariant)src).GetSByte());
                break;
            case ValueKind.Enum:
                // Unlike the casts, Convert.ToByte throws when the enum value exceeds 255.
                SetValue(Convert.ToByte(((UInt64Value)src).GetEnumValue()));
                break;
            case ValueKind.Double:
                SetValue((byte)((DoubleValue)src).ReadDouble());
                break;
            case ValueKind.Single:
                SetValue((byte)((FloatValue)src).GetValue4());
                break;
            case ValueKind.IntPtr:
                SetValue((byte)(int)((NativeIntValue)src).GetHandle());
                break;
            case ValueKind.UIntPtr:
                SetValue((byte)(uint)((NativeUIntValue)src).GetNativeValue());
                break;
            case ValueKind.UInt16:
                SetValue((byte)((IndexedValue)src).GetValue6());
                break;
            case ValueKind.UInt32:
                SetValue((byte)((UIntValue)src).Value());
                break;
            case ValueKind.UInt64:
                SetValue((byte)((UInt64Value2)src).GetValue3());
                break;
            case ValueKind.Char:
                SetValue((byte)((ObjectRefValue)src).GetStoredValue());
                break;
            default:
                // Kinds without a case are rejected.
                throw new ArgumentOutOfRangeException();
        }
        // Returns itself, now holding the converted value.
        return this;
    }
}
