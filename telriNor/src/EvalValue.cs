/*
 * Abstract base for evaluated values: subclasses supply get and set, evaluation to a ValueKind,
 * combining and cloning, while the value's Type is stored here and stays null until SetValueType
 * is called.
 */
using System;

internal abstract class EvalValue
{
    private Type valueType;

    public abstract object GetValue();

    public abstract void SetValue(object value);

    public abstract ValueKind Evaluate();

    public abstract EvalValue Combine(EvalValue other);

    public abstract EvalValue Clone();

    public virtual bool IsConstant()
    {
        return false;
    }

    public Type GetValueType()
    {
        return this.valueType;
    }

    public void SetValueType(Type type)
    {
        this.valueType = type;
    }
}
