using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Represents an integer effect parameter provided as an effect constant.
/// 
/// Note: This is an XNA implementation specific class.
/// </summary>
public sealed class IntEffectParameter : telriNor.XnaIntegration.EffectParameterWrapper
{
	/// <summary>
	/// Gets a System.Int32 value from this instance.
	/// 
	/// This is a shortcut method for getting the typed EffectParameter.Value property.
	/// </summary>
	/// 
	/// <returns>Value of the constant as a System.Int32 value.</returns>
	public int GetValue()
	{
		// The value is read from the wrapped effect parameter each time and is not cached here.
		return param.GetValueInt32();
	}

	/// <summary>
	/// Sets a System.Int32 value to this instance.
	/// This is a shortcut method for setting the typed EffectParameter.Value property.
	/// </summary>
	/// 
	/// <param name="value">The value to set as a System.Int32 value.</param>
	public void SetInt(int value)
	{
		param.SetValue(value);
	}
}

/// <summary>
/// Value holding an object reference.
/// </summary>
internal sealed class ObjectRefValue : EvalValue
{
	/// <summary>
	/// The stored value.
	/// </summary>
	object storedValue;

	/// <summary>
	/// Gets the stored value.
	/// </summary>
	/// 
	/// <returns>The stored value.</returns>
	public object GetStoredValue()
	{
		return storedValue;
	}

	/// <summary>
	/// Sets the stored value.
	/// </summary>
	/// 
	/// <param name="value">The value to store.</param>
	public void SetStoredValue(object value)
	{
		storedValue = value;
	}

	/// <summary>
	/// Gets the raw value.
	/// </summary>
	/// 
	/// <returns>The raw value.</returns>
	public override object GetValue()
	{
		return GetStoredValue();
	}

	/// <summary>
	/// Sets the raw value.
	/// </summary>
	/// 
	/// <param name="value">Raw value to write to this instance.</param>
	public override void SetValue(object value)
	{
		SetStoredValue(value);
	}

	/// <summary>
	/// Gets the kind of value.
	/// </summary>
	/// 
	/// <returns>The kind of value.</returns>
	public override ValueKind Evaluate()
	{
		// The kind is fixed, whatever object is stored.
		return ValueKind.ObjectReference;
	}

	/// <summary>
	/// Takes the value type and the value of the specified value into this instance.
	/// </summary>
	/// 
	/// <param name="other">The value to take over.</param>
	/// 
	/// <returns>This instance.</returns>
	public override EvalValue Combine(EvalValue other)
	{
		// The value type is set first. If other.GetValue throws, as a ParamRef always does, this
		// instance keeps the new type but its old value.
		SetValueType(other.GetValueType());
		SetStoredValue(other.GetValue());
		return this;
	}

	/// <summary>
	/// Creates a copy of this instance.
	/// </summary>
	/// 
	/// <returns>A new instance with the same value and value type.</returns>
	public override EvalValue Clone()
	{
		ObjectRefValue copy = new ObjectRefValue();
		// Only the reference is copied, so the clone and the original share the same stored
		// object.
		copy.SetStoredValue(storedValue);
		copy.SetValueType(GetValueType());
		return copy;
	}
}

/// <summary>
/// Constant reference to an integer parameter.
/// </summary>
internal sealed class ParamRef : EvalValue
{
	/// <summary>
	/// The integer value.
	/// </summary>
	int intValue;

	/// <summary>
	/// Gets the integer value.
	/// </summary>
	/// 
	/// <returns>The integer value.</returns>
	public int GetIntValue()
	{
		return intValue;
	}

	/// <summary>
	/// Sets the integer value.
	/// </summary>
	/// 
	/// <param name="value">The integer value.</param>
	public void SetIntValue(int value)
	{
		intValue = value;
	}

	/// <summary>
	/// Gets the raw value.
	/// </summary>
	/// 
	/// <returns>The raw value.</returns>
	public override object GetValue()
	{
		// A ParamRef exposes no raw value. Use GetIntValue and SetIntValue instead.
		throw new System.InvalidOperationException();
	}

	/// <summary>
	/// Sets the raw value.
	/// </summary>
	/// 
	/// <param name="value">Raw value to write to this instance.</param>
	public override void SetValue(object value)
	{
		throw new System.InvalidOperationException();
	}

	/// <summary>
	/// Gets the kind of value.
	/// </summary>
	/// 
	/// <returns>The kind of value.</returns>
	public override ValueKind Evaluate()
	{
		return ValueKind.IntegerEffectParameter;
	}

	/// <summary>
	/// Queries whether this value is constant.
	/// </summary>
	/// 
	/// <returns>Always true.</returns>
	public override bool IsConstant()
	{
		return true;
	}

	/// <summary>
	/// Takes the value type and the integer value of the specified value into this instance.
	/// </summary>
	/// 
	/// <param name="other">The value to take over.</param>
	/// 
	/// <returns>This instance.</returns>
	public override EvalValue Combine(EvalValue other)
	{
		// The value type changes before the kind check, so a rejected value still leaves the value
		// type overwritten.
		SetValueType(other.GetValueType());

		// The cast assumes that anything reporting this kind is a ParamRef. If not, it throws
		// InvalidCastException.
		if (other.Evaluate() == ValueKind.IntegerEffectParameter)
			SetIntValue(((ParamRef)other).GetIntValue());
		else
			throw new System.ArgumentOutOfRangeException();

		return this;
	}

	/// <summary>
	/// Creates a copy of this instance.
	/// </summary>
	/// 
	/// <returns>A new instance with the same value and value type.</returns>
	public override EvalValue Clone()
	{
		ParamRef copy = new ParamRef();
		copy.SetIntValue(intValue);
		copy.SetValueType(GetValueType());
		return copy;
	}
}
