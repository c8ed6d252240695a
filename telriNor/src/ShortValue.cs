/*
 * Holds a 16-bit signed value within the evaluator's value hierarchy. SetValue(object) narrows
 * boxed numbers by direct cast and hands any other type to Convert.ToInt16. Combine copies both
 * the value type and the value from another value, choosing the source's accessor by the kind that
 * source reports. Clone copies the value and the value type into a new instance.
 */
using System;

internal sealed class ShortValue : EvalValue
{
    protected short _w;

    public short GetValue2()
    {
        return _w;
    }

    public void SetValue(short xa)
    {
        this._w = xa;
    }

    public override object GetValue()
    {
        return GetValue2();
    }

    public override void SetValue(object value)
    {
        // Boxed numeric types are cast directly, which drops any fraction: a double 3.7 becomes 3.
        if (value is int)
        {
            SetValue((short)(int)value);
            return;
        }
        if (value is long)
        {
            SetValue((short)(long)value);
            return;
        }
        if (value is ushort)
        {
            SetValue((short)(ushort)value);
            return;
        }
        if (value is uint)
        {
            SetValue((short)(uint)value);
            return;
        }
        if (value is ulong)
        {
            SetValue((short)(ulong)value);
            return;
        }
        if (value is float)
        {
            SetValue((short)(float)value);
            return;
        }
        if (value is double)
        {
            SetValue((short)(double)value);
            return;
        }
        // Remaining types, including boxed short, byte and decimal, go through Convert.ToInt16,
        // which rounds (decimal 3.7 gives 4) and throws OverflowException when the value is out of
        // range.
        SetValue(Convert.ToInt16(value));
    }

    public override EvalValue Clone()
    {
        ShortValue copy = new ShortValue();
        copy.SetValue(_w);
        // The value type is copied too, so the clone reports the same type as the original.
        copy.SetValueType(GetValueType());
        return copy;
    }

    public override ValueKind Evaluate()
    {
        // Identifies this value as Int16 in Combine's switch.
        return ValueKind.Int16;
    }

    public override EvalValue Combine(EvalValue src)
    {
        // The type is taken before the switch, so it changes even when the kind is unsupported and
        // an exception follows.
        SetValueType(src.GetValueType());
        switch (src.Evaluate())
        {
            case ValueKind.Boolean:
                // Booleans become 0 or 1.
                SetValue(Convert.ToByte(((ByteValue)src).GetBoolean()));
                break;
            case ValueKind.Byte:
                SetValue(((IndexOperand)src).GetValue5());
                break;
            case ValueKind.SByte:
                SetValue(((SByteVariant)src).GetSByte());
                break;
            case ValueKind.Int16:
                SetValue(((ShortValue)src).GetValue2());
                break;
            case ValueKind.Int32:
                SetValue((short)((Int32Value)src).GetValue7());
                break;
            case ValueKind.Int64:
                SetValue((short)((Int64Value)src).GetLong());
                break;
            case ValueKind.Enum:
                // Goes through Convert.ToInt16, which throws when the enum value is out of range.
                SetValue(Convert.ToInt16((object)((UInt64Value)src).GetEnumValue()));
                break;
            case ValueKind.UInt16:
                SetValue((short)((IndexedValue)src).GetValue6());
                break;
            case ValueKind.UInt32:
                SetValue((short)((UIntValue)src).Value());
                break;
            case ValueKind.UInt64:
                SetValue((short)((UInt64Value2)src).GetValue3());
                break;
            case ValueKind.Double:
                SetValue((short)((DoubleValue)src).ReadDouble());
                break;
            case ValueKind.Single:
                SetValue((short)((FloatValue)src).GetValue4());
                break;
            case ValueKind.IntPtr:
                SetValue((short)(int)(IntPtr)((NativeIntValue)src).GetHandle());
                break;
            case ValueKind.Object:
                SetValue((short)((ObjectRefValue)src).GetStoredValue());
                break;
            default:
                // Any other kind throws.
                throw new ArgumentOutOfRangeException();
        }
        // Returns itself so calls can be chained.
        return this;
    }
}
