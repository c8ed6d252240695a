/*
 * Evaluator value that holds a 64-bit signed integer. It converts into that integer from boxed
 * objects through SetValue, and from other EvalValue kinds through Combine, which dispatches on
 * the source's Evaluate kind to read it with that kind's own getter. Clone copies both the number
 * and the value type.
 */
using System;
using telriNor;

internal sealed class Int64Value : EvalValue
{
    private long item;
    public long GetLong() { return item; }
    public void SetLong(long value) { this.item = value; }

    public override object GetValue()
    {
        return GetLong();
    }

    public override void SetValue(object value)
    {
        // Unsigned values are cast unchecked and wrap. For example, ulong.MaxValue becomes -1.
        if (value is ulong)
        {
            SetLong((long)(ulong)value);
            return;
        }
        if (value is float)
        {
            // Floating values truncate toward zero. For example, 2.9 becomes 2 and -2.9 becomes
            // -2.
            SetLong((long)(float)value);
            return;
        }
        if (value is double)
        {
            SetLong((long)(double)value);
            return;
        }
        // Other inputs go through Convert.ToInt64. A null gives 0, strings are parsed, and types
        // that cannot convert throw.
        SetLong(Convert.ToInt64(value));
    }

    public override EvalValue Clone()
    {
        var copyInstance = new Int64Value();
        copyInstance.SetLong(this.item);
        copyInstance.SetValueType(GetValueType());
        return copyInstance;
    }
    
    public override ValueKind Evaluate()
    {
        return ValueKind.Long;
    }


    public override EvalValue Combine(EvalValue pSourceUnit)
    {
        // The value type is copied from the source before the number. The method changes this
        // instance and returns it, rather than creating a new one.
        SetValueType(pSourceUnit.GetValueType());
        switch (pSourceUnit.Evaluate())
        {
            case ValueKind.Byte:
                SetLong(Convert.ToByte(((ByteValue)pSourceUnit).GetBoolean()));
                break;
            case ValueKind.UShort:
                SetLong(((IndexOperand)pSourceUnit).GetValue5());
                break;
            case ValueKind.Short:
                SetLong(((ShortValue)pSourceUnit).GetValue2());
                break;
            case ValueKind.Int:
                SetLong(((Int32Value)pSourceUnit).GetValue7());
                break;
            case ValueKind.SByte:
                SetLong(((SByteVariant)pSourceUnit).GetSByte());
                break;
            case ValueKind.Char:
                SetLong(((IndexedValue)pSourceUnit).GetValue6());
                break;
            case ValueKind.UInt:
                SetLong(((UIntValue)pSourceUnit).Value());
                break;
            case ValueKind.Long:
                SetLong(((Int64Value)pSourceUnit).GetLong());
                break;
            case ValueKind.ULong:
                // ULong sources wrap the same way as in SetValue.
                SetLong((long)((UInt64Value2)pSourceUnit).GetValue3());
                break;
            case ValueKind.Enum:
                SetLong(Convert.ToInt64((object)((UInt64Value)pSourceUnit).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetLong((long)((ObjectRefValue)pSourceUnit).GetStoredValue());
                break;
            case ValueKind.IntPtr:
                SetLong((long)((NativeIntValue)pSourceUnit).GetHandle());
                break;
            case ValueKind.UIntPtr:
                SetLong((long)(ulong)((NativeUIntValue)pSourceUnit).GetNativeValue());
                break;
            case ValueKind.Float:
                SetLong((long)((FloatValue)pSourceUnit).GetValue4());
                break;
            case ValueKind.Double:
                SetLong((long)((DoubleValue)pSourceUnit).ReadDouble());
                break;
            default:
                // Any kind not listed, String included, throws.
                throw new ArgumentOutOfRangeException();
        }
        
        return this;
    }
}
