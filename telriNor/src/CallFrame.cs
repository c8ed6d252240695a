/*
 * Holds a reference to another EvalValue instead of a direct value: reading or writing the value
 * throws, Evaluate reports the CallFrame kind, and Combine and Clone only move that reference and
 * the value type.
 */
using System;

/// <summary>
/// Evaluation value that refers to an inner value.
/// </summary>
internal sealed class CallFrame : EvalValue
{
    private EvalValue inner;

    public EvalValue GetInner()
    {
        return inner;
    }

    public void SetInner(EvalValue value)
    {
        inner = value;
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
        return ValueKind.CallFrame;
    }

    public override bool IsConstant()
    {
        return true;
    }

    public override EvalValue Combine(EvalValue other)
    {
        // The value type is copied before the kind check, so it has already been overwritten when
        // a non-CallFrame operand makes this throw.
        SetValueType(other.GetValueType());
        ValueKind kind = other.Evaluate();
        if (kind == ValueKind.CallFrame)
        {
            SetInner(((CallFrame)other).GetInner());
        }
        else
        {
            throw new ArgumentOutOfRangeException();
        }
        return this;
    }

    public override EvalValue Clone()
    {
        CallFrame copy = new CallFrame();
        // The copy shares the same inner object rather than cloning it.
        copy.SetInner(GetInner());
        copy.SetValueType(GetValueType());
        return copy;
    }
}
