/*
 * Holds an sbyte for an evaluation-value hierarchy and converts into it from boxed numbers or from
 * other EvalValue kinds. SetValue narrows primitive numbers with casts and hands any other object
 * to Convert.ToSByte. Combine first copies the other value's type tag, then converts that value's
 * payload according to the kind its Evaluate reports. The stored sbyte is returned boxed by
 * GetValue, and Clone copies both the value and the type tag.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

internal sealed class SByteVariant : EvalValue
{
    private sbyte value;

    public sbyte GetSByte()
    {
        return value;
    }

    public void SetSByte(sbyte newValue)
    {
        value = newValue;
    }

    [global::System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetSByte();
    }

    [global::System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object a)
    {
        // The branch is chosen by the exact boxed type. Integer casts keep the low 8 bits outside
        // a checked context, so a boxed int 200 stores -56 and 300 stores 44.
        object obj = a;
        if (obj is byte)
        {
            SetSByte((sbyte)(byte)a);
        }
        else if (obj is short)
        {
            SetSByte((sbyte)(short)a);
        }
        else if (obj is int)
        {
            SetSByte((sbyte)(int)a);
        }
        else if (obj is long)
        {
            SetSByte((sbyte)(long)a);
        }
        else if (obj is ushort)
        {
            SetSByte((sbyte)(ushort)a);
        }
        else if (obj is uint)
        {
            SetSByte((sbyte)(uint)a);
        }
        else if (obj is ulong)
        {
            SetSByte((sbyte)(ulong)a);
        }
        else if (obj is float)
        {
            // Fractions are truncated toward zero, so 3.9 gives 3 and -3.9 gives -3.
            SetSByte((sbyte)(float)a);
        }
        else if (obj is double)
        {
            SetSByte((sbyte)(double)a);
        }
        else
        {
            // Other objects, such as decimal or string, go through Convert. It throws
            // OverflowException for values outside -128..127 instead of wrapping, and a null
            // object yields 0.
            SetSByte(System.Convert.ToSByte(a));
        }
    }

    public override EvalValue Clone()
    {
        SByteVariant copy = new SByteVariant();
        copy.SetSByte(value);
        copy.SetValueType(GetValueType());
        return copy;
    }

    [global::System.Runtime.CompilerServices.SpecialName]
    public override ValueKind Evaluate()
    {
        return ValueKind.SByte;
    }

    public override EvalValue Combine(EvalValue other)
    {
        // The type tag is taken before the switch, so it has already changed even when an unknown
        // kind throws.
        SetValueType(other.GetValueType());
        switch (other.Evaluate())
        {
            // Any kind not listed here throws ArgumentOutOfRangeException.
            default:
                throw new ArgumentOutOfRangeException();
            case ValueKind.Byte:
                SetSByte(System.Convert.ToSByte(((ByteValue)other).GetBoolean()));
                break;
            case ValueKind.SByte:
                SetSByte(((SByteVariant)other).GetSByte());
                break;
            case ValueKind.Enum:
                // Enum values go through Convert instead of a cast, so an out-of-range value
                // throws rather than wrapping.
                SetSByte(System.Convert.ToSByte((object)((UInt64Value)other).GetEnumValue()));
                break;
            case ValueKind.Index:
                SetSByte((sbyte)((IndexOperand)other).GetValue5());
                break;
            case ValueKind.Short:
                SetSByte((sbyte)((ShortValue)other).GetValue2());
                break;
            case ValueKind.Int32:
                SetSByte((sbyte)((Int32Value)other).GetValue7());
                break;
            case ValueKind.Indexed:
                SetSByte((sbyte)((IndexedValue)other).GetValue6());
                break;
            case ValueKind.UInt:
                SetSByte((sbyte)((UIntValue)other).Value());
                break;
            case ValueKind.Int64:
                SetSByte((sbyte)((Int64Value)other).GetLong());
                break;
            case ValueKind.UInt64:
                SetSByte((sbyte)((UInt64Value2)other).GetValue3());
                break;
            case ValueKind.ObjectRef:
                SetSByte((sbyte)((ObjectRefValue)other).GetStoredValue());
                break;
            case ValueKind.NativeInt:
                // The handle is narrowed to int first, then to sbyte.
                SetSByte((sbyte)(int)((NativeIntValue)other).GetHandle());
                break;
            case ValueKind.Float:
                SetSByte((sbyte)((FloatValue)other).GetValue4());
                break;
            case ValueKind.Double:
                SetSByte((sbyte)((DoubleValue)other).ReadDouble());
                break;
        }
        // The receiver itself is changed and returned; no new value is created.
        return this;
    }
}
