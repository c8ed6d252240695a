/*
 * Wraps a target object and a reflected field as a constant evaluation value of kind
 * FieldReference. Its plain GetValue and SetValue always throw, so users read the pair through the
 * bound accessors. Combine copies the binding and value type from another field reference and
 * rejects any other kind. Clone makes a new instance sharing the same target object and FieldInfo.
 */
using Microsoft.Xna.Framework;
using System;
using System.Reflection;

internal sealed class FieldRefValue : EvalValue
{
	private object target;
	private FieldInfo field;
	 public object GetBoundValue()
	{
		return target;
	}
	 public void SetBoundValue(object value)
	{
		target = value;
	}
	 public FieldInfo GetBoundField()
	{
		return field;
	}
	 public void SetBoundField(FieldInfo value)
	{
		field = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	 public override object GetValue()
	{
		throw new InvalidOperationException();
	}

	[System.Runtime.CompilerServices.SpecialName]
	 public override void SetValue(object value)
	{
		throw new InvalidOperationException();
	}

	[System.Runtime.CompilerServices.SpecialName]
	 public override ValueKind Evaluate()
	{
		return ValueKind.FieldReference;
	}

	[System.Runtime.CompilerServices.SpecialName]
	 public override bool IsConstant()
	{
		return true;
	}
	 public override EvalValue Combine(EvalValue other)
	{
		SetValueType(other.GetValueType());
		ValueKind kind = other.Evaluate();
		if (kind == ValueKind.FieldReference)
		{
			SetBoundValue(((FieldRefValue)other).GetBoundValue());
			SetBoundField(((FieldRefValue)other).GetBoundField());
		}
		else
		{
			throw new ArgumentOutOfRangeException();
		}
		return this;
	}
	 public override EvalValue Clone()
	{
		FieldRefValue copy = new FieldRefValue();
		copy.SetBoundValue(target);
		copy.SetBoundField(field);
		copy.SetValueType(GetValueType());
		return copy;
	}
}
