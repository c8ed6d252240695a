/*
 * Three EvalValue subclasses wrap a bool, an enum and a boxed object, and each reports its
 * ValueKind through Evaluate. Combine overwrites this instance with another value's type and value
 * and returns it. MethodRefValue instead yields the entry point of a MethodBase.
 */
using System;
using System.Reflection;

// The value classes the ValueKind switches cast to that no other class stands for.

/// <summary>
/// Holds a boolean.
/// </summary>
internal sealed class ByteValue : EvalValue
{
    private bool value;

    public bool GetBoolean()
    {
        return value;
    }

    public override object GetValue()
    {
        return value;
    }

    public override void SetValue(object value)
    {
        // Convert.ToBoolean gives false for null and true for a nonzero number, and a string must
        // spell true or false.
        this.value = Convert.ToBoolean(value);
    }

    public override ValueKind Evaluate()
    {
        return ValueKind.Boolean;
    }

    public override EvalValue Combine(EvalValue other)
    {
        // Mutates and returns this instance rather than a new one.
        SetValueType(other.GetValueType());
        SetValue(other.GetValue());
        return this;
    }

    public override EvalValue Clone()
    {
        ByteValue copy = new ByteValue();
        copy.value = value;
        copy.SetValueType(GetValueType());
        return copy;
    }
}

/// <summary>
/// Holds an enum value.
/// </summary>
internal sealed class UInt64Value : EvalValue
{
    private Enum value;

    public UInt64Value(Enum value)
    {
        this.value = value;
    }

    public Enum GetEnumValue()
    {
        return value;
    }

    public override object GetValue()
    {
        return value;
    }

    public override void SetValue(object value)
    {
        // Keeps the current enum type, so an integral 2 becomes that type's member with value 2.
        // The current value must not be null, because its type decides the result.
        this.value = (Enum)Enum.ToObject(this.value.GetType(), value);
    }

    public override ValueKind Evaluate()
    {
        return ValueKind.Enum;
    }

    public override EvalValue Combine(EvalValue other)
    {
        SetValueType(other.GetValueType());
        SetValue(other.GetValue());
        return this;
    }

    public override EvalValue Clone()
    {
        // An Enum reference cannot be changed in place, so sharing it is enough for a copy.
        UInt64Value copy = new UInt64Value(value);
        copy.SetValueType(GetValueType());
        return copy;
    }
}

/// <summary>
/// Holds a boxed struct.
/// </summary>
internal sealed class StructValue : EvalValue
{
    private object value;

    public StructValue(object value)
    {
        this.value = value;
    }

    public override object GetValue()
    {
        return value;
    }

    public override void SetValue(object value)
    {
        this.value = value;
    }

    public override ValueKind Evaluate()
    {
        return ValueKind.Object;
    }

    public override EvalValue Combine(EvalValue other)
    {
        SetValueType(other.GetValueType());
        SetValue(other.GetValue());
        return this;
    }

    public override EvalValue Clone()
    {
        // The copy holds the same boxed object, not a new box.
        StructValue copy = new StructValue(value);
        copy.SetValueType(GetValueType());
        return copy;
    }
}

/// <summary>
/// Refers to a method; read as a native int it gives the method's entry point.
/// </summary>
internal sealed class MethodRefValue
{
    private MethodBase method;

    public IntPtr GetFunctionPointer()
    {
        return method.MethodHandle.GetFunctionPointer();
    }
}
