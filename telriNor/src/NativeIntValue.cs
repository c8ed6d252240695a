/*
 * An EvalValue that holds a native-sized integer handle. Clone copies the handle and value type
 * into a new instance. Combine overwrites this value from another EvalValue: it switches on that
 * value's kind, casts it to its concrete type and converts its payload to a native integer.
 */
using System;
using nint = System.IntPtr;

internal sealed class NativeIntValue : EvalValue
{
	private nint handle;
	public nint GetHandle()
	{
		return this.handle;
	}
	public void SetHandle(nint value)
	{
		this.handle = value;
	}
	public override EvalValue Clone()
	{
		NativeIntValue n = new NativeIntValue();
		n.SetHandle(this.handle);
		n.SetValueType(this.GetValueType());
		return n;
	}
	public override object GetValue()
	{
		return this.GetHandle();
	}
	public override void SetValue(object value)
	{
		// Unboxing needs a boxed IntPtr; any other boxed type makes this cast throw
		// InvalidCastException.
		this.SetHandle((nint)value);
	}
	public override ValueKind Evaluate()
	{
		return ValueKind.NativeInt;
	}
	public override EvalValue Combine(EvalValue a)
	{
		// The value type is copied from a before its kind is checked, so it is replaced even when
		// an unsupported kind then throws.
		this.SetValueType(a.GetValueType());
		ValueKind kind = a.Evaluate();
		switch (kind)
		{
			case ValueKind.NativeInt:
				this.SetHandle(((NativeIntValue)(object)a).GetHandle());
				break;
			case ValueKind.Byte:
				// Smaller integer kinds widen through int, while UInt32 goes through long so
				// values above int.MaxValue stay positive.
				this.SetHandle((nint)(int)((IndexOperand)(object)a).GetValue5());
				break;
			case ValueKind.Int16:
				this.SetHandle((nint)(int)((ShortValue)(object)a).GetValue2());
				break;
			case ValueKind.Int32:
				this.SetHandle((nint)((Int32Value)(object)a).GetValue7());
				break;
			case ValueKind.SByte:
				this.SetHandle((nint)(int)((SByteVariant)(object)a).GetSByte());
				break;
			case ValueKind.UInt16:
				this.SetHandle((nint)(int)((IndexedValue)(object)a).GetValue6());
				break;
			case ValueKind.UInt32:
				this.SetHandle((nint)(long)((UIntValue)(object)a).Value());
				break;
			case ValueKind.Int64:
				this.SetHandle((nint)((Int64Value)(object)a).GetLong());
				break;
			case ValueKind.UInt64:
				this.SetHandle((nint)(long)((UInt64Value2)(object)a).GetValue3());
				break;
			case ValueKind.ObjectReference:
				this.SetHandle((nint)((ObjectRefValue)(object)a).GetStoredValue());
				break;
			case ValueKind.Single:
				// Single and Double values are truncated toward zero through long, so 2.9 becomes
				// 2 and -2.9 becomes -2.
				this.SetHandle((nint)(long)((FloatValue)(object)a).GetValue4());
				break;
			case ValueKind.Enum:
				this.SetHandle(new nint(System.Convert.ToInt64((object)((UInt64Value)(object)a).GetEnumValue())));
				break;
			case ValueKind.Double:
				this.SetHandle((nint)(long)((DoubleValue)(object)a).ReadDouble());
				break;
			case ValueKind.MethodReference:
				MethodRefValue c = (MethodRefValue)(object)a;
				this.SetHandle(c.GetFunctionPointer());
				break;
			default:
				throw new System.ArgumentOutOfRangeException();
		}
		// Returns this so the call can be chained.
		return this;
	}
}
