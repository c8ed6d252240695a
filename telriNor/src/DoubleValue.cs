/*
 * Holds a double for the evaluator and converts other EvalValue kinds into it. Combine reads the
 * source's kind from Evaluate, casts the source to the matching class and widens its payload to
 * double. It also copies the source's value type and returns this object, so results can be
 * chained. Clone copies both the number and the value type.
 */
using System;

internal sealed class DoubleValue : EvalValue
{
    private double value;

    public double ReadDouble()
    {
        return value;
    }

    public void SetDouble(double value)
    {
        this.value = value;
    }

    public override object GetValue()
    {
        return ReadDouble();
    }

    public override void SetValue(object value)
    {
        SetDouble(Convert.ToDouble(value));
    }

    public override EvalValue Clone()
    {
        DoubleValue copy = new DoubleValue();
        copy.SetDouble(value);
        copy.SetValueType(GetValueType());
        return copy;
    }

    public override ValueKind Evaluate()
    {
        return ValueKind.Double;
    }

    public override EvalValue Combine(EvalValue source)
    {
        // The type is copied before the switch, so a kind that reaches the default branch leaves
        // this object with the source's type but its old number.
        SetValueType(source.GetValueType());
        switch (source.Evaluate())
        {
            case ValueKind.Double:
                SetDouble(((DoubleValue)source).ReadDouble());
                break;
            case ValueKind.Single:
                SetDouble(((FloatValue)source).GetValue4());
                break;
            case ValueKind.Index:
                SetDouble(((IndexOperand)source).GetValue5());
                break;
            case ValueKind.Int16:
                SetDouble(((ShortValue)source).GetValue2());
                break;
            case ValueKind.Int32:
                SetDouble(((Int32Value)source).GetValue7());
                break;
            case ValueKind.Int64:
                SetDouble(((Int64Value)source).GetLong());
                break;
            case ValueKind.UInt16:
                SetDouble(((IndexedValue)source).GetValue6());
                break;
            case ValueKind.Indexed:
                SetDouble(((IndexedValue)source).GetValue6());
                break;
            case ValueKind.UInt32:
                SetDouble(((UIntValue)source).Value());
                break;
            case ValueKind.Byte:
                // A true Boolean becomes 1 and false becomes 0.
                SetDouble(Convert.ToByte(((ByteValue)source).GetBoolean()));
                break;
            case ValueKind.ObjectRef:
                SetDouble((double)((ObjectRefValue)source).GetStoredValue());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }
}
