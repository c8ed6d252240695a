using System;

/// <summary>
/// Expression value holding a double; other numeric kinds are widened into it.
/// </summary>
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

    public override object GetObjectValue()
    {
        return ReadDouble();
    }

    public override void SetObjectValue(object value)
    {
        SetDouble(Convert.ToDouble(value));
    }

    public override EvalValue Clone()
    {
        DoubleValue copy = new DoubleValue();
        copy.SetDouble(value);
        // The tag is copied with the number so a clone stands in fully for the original.
        copy.SetTag(GetTag());
        return copy;
    }

    public override ValueKind GetKind()
    {
        return ValueKind.Double;
    }

    public override EvalValue CopyFrom(EvalValue source)
    {
        // The tag is taken first, even when the kind is unsupported and the switch then throws.
        SetTag(source.GetTag());
        switch (source.GetKind())
        {
            case ValueKind.Double:
                SetDouble(((DoubleValue)source).ReadDouble());
                break;
            case ValueKind.Single:
                SetDouble(((SingleValue)source).ReadSingle());
                break;
            case ValueKind.Index:
                SetDouble(((IndexOperand)source).ReadIndex());
                break;
            case ValueKind.Int16:
                SetDouble(((Int16Value)source).ReadInt16());
                break;
            case ValueKind.Int32:
                SetDouble(((Int32Value)source).ReadInt32());
                break;
            case ValueKind.Int64:
                // Int64 values beyond 2^53 lose precision when converted to double.
                SetDouble(((Int64Value)source).ReadInt64());
                break;
            case ValueKind.UInt16:
                SetDouble(((UInt16Value)source).ReadUInt16());
                break;
            case ValueKind.Indexed:
                SetDouble(((IndexedValue)source).ReadValue());
                break;
            case ValueKind.UInt32:
                SetDouble(((UInt32Value)source).ReadUInt32());
                break;
            case ValueKind.Byte:
                SetDouble(((ByteValue)source).ReadByte());
                break;
            case ValueKind.ObjectRef:
                SetDouble((double)((ObjectRefValue)source).ReadReference());
                break;
            default:
                // Any kind not listed cannot be read as a number here.
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }
}
