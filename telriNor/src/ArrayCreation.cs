/*
 * Represents an evaluated value that carries an array, a stamp and a payload type instead of a
 * plain object value. GetValue and SetValue throw, so callers reach the data only through the
 * typed getters and setters. Combine and Clone move all three fields, plus the value type, between
 * instances.
 */
using System;

internal sealed class ArrayCreation : EvalValue
{
    private Array payload;
    private long stamp;
    private Type payloadType;

    public Array GetPayload()
    {
        return payload;
    }

    public void SetPayload(Array value)
    {
        payload = value;
    }

    public long GetStamp()
    {
        return stamp;
    }

    public void SetStamp(long value)
    {
        stamp = value;
    }

    public Type GetPayloadType()
    {
        return payloadType;
    }

    public void SetPayloadType(Type value)
    {
        payloadType = value;
    }

    public override object GetValue()
    {
        throw new InvalidOperationException();
    }

    public override void SetValue(object value)
    {
        throw new InvalidOperationException();
    }

    public override ValueKind Evaluate()
    {
        return ValueKind.ArrayCreation;
    }

    public override bool IsConstant()
    {
        return true;
    }

    public override EvalValue Combine(EvalValue other)
    {
        // The value type is taken from other before the kind check, so a non-array other still
        // overwrites it before the exception is thrown.
        SetValueType(other.GetValueType());
        ValueKind kind = other.Evaluate();
        if (kind == ValueKind.ArrayCreation)
        {
            ArrayCreation source = (ArrayCreation)other;
            SetPayload(source.GetPayload());
            SetStamp(source.GetStamp());
            SetPayloadType(source.GetPayloadType());
        }
        else
        {
            throw new ArgumentOutOfRangeException();
        }
        return this;
    }

    public override EvalValue Clone()
    {
        ArrayCreation copy = new ArrayCreation();
        // The copy gets the same Array reference, so the elements are shared and not duplicated.
        copy.SetPayload(payload);
        copy.SetStamp(stamp);
        copy.SetPayloadType(payloadType);
        copy.SetValueType(GetValueType());
        return copy;
    }
}
