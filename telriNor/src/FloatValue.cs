/*
 * Holds a float in the evaluation value system. Combine overwrites this instance with another
 * value of any supported kind, converted to float, and returns this same instance.
 */
using System;

internal sealed class FloatValue : EvalValue
{
	private float storedValue;

	public float GetValue4()
	{
		return storedValue;
	}

	public void SetValue(float value)
	{
		storedValue = value;
	}

	public override object GetValue()
	{
		return GetValue4();
	}

	public override void SetValue(object value)
	{
		// Convert.ToSingle throws for values that cannot be converted and parses strings using the
		// current culture.
		SetValue(Convert.ToSingle(value));
	}

	public override EvalValue Clone()
	{
		FloatValue copy = new FloatValue();
		copy.SetValue(storedValue);
		copy.SetValueType(GetValueType());
		return copy;
	}

	public override ValueKind Evaluate()
	{
		return ValueKind.Single;
	}

	public override EvalValue Combine(EvalValue other)
	{
		// The type tag is copied from other before the switch runs, so it is already changed even
		// if the default case throws.
		SetValueType(other.GetValueType());
		// Each kind is cast to its concrete class. Wide integers and doubles round to float, so
		// 16777217 becomes 16777216.
		switch (other.Evaluate())
		{
			case ValueKind.Single:
				SetValue(((FloatValue)other).GetValue4());
				break;
			case ValueKind.Byte:
				SetValue(((IndexOperand)other).GetValue5());
				break;
			case ValueKind.Int16:
				SetValue(((ShortValue)other).GetValue2());
				break;
			case ValueKind.Int32:
				SetValue(((Int32Value)other).GetValue7());
				break;
			case ValueKind.Int64:
				SetValue(((Int64Value)other).GetLong());
				break;
			case ValueKind.SByte:
				SetValue(((SByteVariant)other).GetSByte());
				break;
			case ValueKind.UInt16:
				SetValue(((IndexedValue)other).GetValue6());
				break;
			case ValueKind.UInt32:
				SetValue((float)((UIntValue)other).Value());
				break;
			case ValueKind.UInt64:
				SetValue((float)((UInt64Value2)other).GetValue3());
				break;
			case ValueKind.Double:
				SetValue((float)((DoubleValue)other).ReadDouble());
				break;
			case ValueKind.Enum:
				SetValue(Convert.ToSingle(((UInt64Value)other).GetEnumValue()));
				break;
			case ValueKind.ObjectRef:
				SetValue((float)((ObjectRefValue)other).GetStoredValue());
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
		return this;
	}
}
