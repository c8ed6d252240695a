/*
 * Wraps a 32-bit integer as an evaluation value. GetValue returns the stored int boxed as object.
 * SetValue narrows any numeric input to int. Combine copies another value's type tag, converts
 * that value's content into this int according to its reported kind, and returns this same
 * instance. Clone copies both the number and the type tag.
 */
using System;

internal sealed class Int32Value : EvalValue
{
    private int value;

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return this.GetValue7();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object newValue)
    {
        // Direct casts in the default unchecked context wrap or truncate instead of throwing, e.g.
        // uint 4294967295 becomes -1 and double 2.9 becomes 2.
        if (newValue is long)
        {
            this.SetValue((int) ((long) newValue));
        }
        else if (newValue is ushort)
        {
            // Widens to int without loss.
            this.SetValue((ushort) newValue);
        }
        else if (newValue is uint)
        {
            this.SetValue((int) ((uint) newValue));
        }
        else if (newValue is ulong)
        {
            this.SetValue((int) ((ulong) newValue));
        }
        else if (newValue is float)
        {
            this.SetValue((int) ((float) newValue));
        }
        else if (newValue is double)
        {
            this.SetValue((int) ((double) newValue));
        }
        else
        {
            // Remaining types go through Convert.ToInt32, which rounds, returns 0 for null and
            // throws OverflowException when out of range; for example, decimal 2.5 becomes 2.
            this.SetValue(Convert.ToInt32(newValue));
        }
    }

    public override EvalValue Clone()
    {
        // The type tag is copied as well, so the clone reports the same type as the original.
        Int32Value copy = new Int32Value();
        copy.SetValue(this.value);
        copy.SetValueType(this.GetValueType());
        return copy;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind Evaluate()
    {
        // Reports Int32 so that Combine on other values can switch on it.
        return ValueKind.Int32;
    }

    public override EvalValue Combine(EvalValue other)
    {
        // The tag is copied before the switch, so it has already changed when an unsupported kind
        // throws below.
        this.SetValueType(other.GetValueType());
        switch (other.Evaluate())
        {
            case ValueKind.Byte:
                // The boolean converts to 1 for true and 0 for false.
                this.SetValue(Convert.ToByte(((ByteValue) other).GetBoolean()));
                return this;

            case ValueKind.Index:
                this.SetValue((int) ((IndexOperand) other).GetValue5());
                return this;

            case ValueKind.Short:
                this.SetValue((int) ((ShortValue) other).GetValue2());
                return this;

            case ValueKind.Int32:
                this.SetValue((int) ((Int32Value) other).GetValue7());
                return this;

            case ValueKind.SByte:
                this.SetValue((int) ((SByteVariant) other).GetSByte());
                return this;

            case ValueKind.Indexed:
                this.SetValue((int) ((IndexedValue) other).GetValue6());
                return this;

            case ValueKind.Int64:
                // Unlike the casts in the other cases, Convert.ToInt32 throws OverflowException
                // for longs outside the int range.
                this.SetValue(Convert.ToInt32(((Int64Value) other).GetLong()));
                return this;

            case ValueKind.Enum:
                // Boxing to object makes Convert.ToInt32 convert the enum through its underlying
                // value.
                this.SetValue(Convert.ToInt32((object) ((UInt64Value) other).GetEnumValue()));
                return this;

            case ValueKind.ObjectRef:
                this.SetValue((int) ((ObjectRefValue) other).GetStoredValue());
                return this;

            case ValueKind.NativeInt:
                // The explicit IntPtr-to-int conversion throws OverflowException on 64-bit
                // processes when the handle exceeds the int range.
                this.SetValue((int) ((IntPtr) ((NativeIntValue) other).GetHandle()));
                return this;

            case ValueKind.NativeUInt:
                this.SetValue((int) ((uint) ((UIntPtr) ((NativeUIntValue) other).GetNativeValue())));
                return this;

            case ValueKind.Float:
                this.SetValue((int) ((FloatValue) other).GetValue4());
                return this;

            case ValueKind.Double:
                this.SetValue((int) ((DoubleValue) other).ReadDouble());
                return this;

            case ValueKind.UInt64:
                this.SetValue((int) ((UInt64Value2) other).GetValue3());
                return this;

            case ValueKind.UInt:
                this.SetValue((int) ((UIntValue) other).Value());
                return this;

            case ValueKind.Reserved12:
            case ValueKind.Reserved15:
            case ValueKind.Reserved16:
            case ValueKind.Reserved17:
            case ValueKind.Reserved18:
            case ValueKind.Reserved19:
            case ValueKind.Reserved20:
            case ValueKind.Reserved21:
            // Reserved and unlisted kinds throw ArgumentOutOfRangeException without changing the
            // value.
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public int GetValue7()
    {
        return this.value;
    }

    public void SetValue(int newValue)
    {
        this.value = newValue;
    }
}
