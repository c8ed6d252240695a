/*
 * Chooses an EvalValue wrapper class for a value from its declared or runtime type, then fills it.
 * A missing type falls back to the value's runtime type, and a null value with no type yields an
 * empty ObjectRefValue. Enums and other structs return early with the value given to their
 * constructor; every other branch stores a non-null value through SetValue at the end.
 */
using System;

internal static class WrapperFactory
{
    /// <summary>
    /// Matches the exact type or a subclass, so any enum matches Enum and any struct matches
    /// ValueType.
    /// </summary>
    private static bool IsOfType<T>(Type type)
    {
        Type target = typeof(T);
        return type == target || type.IsSubclassOf(target);
    }

    public static EvalValue CreateWrapper(object value, Type type)
    {
        if (type == null)
        {
            if (value != null)
                type = value.GetType();
            else
                return new ObjectRefValue();
        }

        // By-ref and pointer types are reduced to their element type, so int& is wrapped as int;
        // arrays keep their own type.
        if (type.HasElementType && !type.IsArray)
            type = type.GetElementType();

        EvalValue result;
        if (type == typeof(object))
        {
            result = new ObjectRefValue();
            // A plain object declaration still records a more specific runtime type, such as
            // String for a string value.
            if (value != null && value.GetType() != typeof(object))
                result.SetValueType(value.GetType());
        }
        else if (IsOfType<Array>(type))
            result = new ObjectRefValue();
        else if (IsOfType<string>(type))
            result = new StringVariant();
        else if (IsOfType<IntPtr>(type))
            result = new NativeIntValue();
        else if (IsOfType<UIntPtr>(type))
            result = new NativeUIntValue();
        else if (IsOfType<ulong>(type))
            result = new UInt64Value2();
        else if (IsOfType<uint>(type))
            result = new UIntValue();
        else if (IsOfType<ushort>(type))
            result = new IndexedValue();
        else if (IsOfType<long>(type))
            result = new Int64Value();
        else if (IsOfType<int>(type))
            result = new Int32Value();
        else if (IsOfType<short>(type))
            result = new ShortValue();
        else if (IsOfType<byte>(type))
            result = new IndexOperand();
        else if (IsOfType<sbyte>(type))
            result = new SByteVariant();
        else if (IsOfType<double>(type))
            result = new DoubleValue();
        else if (IsOfType<float>(type))
            result = new FloatValue();
        else if (IsOfType<bool>(type))
            result = new ByteValue();
        else if (IsOfType<char>(type))
            result = new ObjectRefValue();
        else
        {
            // Enum is tested before ValueType because enums also derive from ValueType; the
            // numeric types, bool and char were already taken earlier in the chain, so only other
            // structs reach the ValueType branch.
            if (IsOfType<Enum>(type))
            {
                Enum enumValue;
                if (value == null)
                    enumValue = (Enum)Activator.CreateInstance(type);
                else
                    enumValue = (Enum)Enum.ToObject(type, value);

                result = new UInt64Value(enumValue);
                return result;
            }

            if (IsOfType<ValueType>(type))
            {
                if (value == null)
                {
                    result = new StructValue(Activator.CreateInstance(type));
                }
                else
                {
                    if (value.GetType() != type)
                    {
                        // If the conversion fails, the exception is discarded and the original
                        // value is wrapped unchanged.
                        try
                        {
                            value = Convert.ChangeType(value, type);
                        }
                        catch
                        {
                        }
                    }
                    result = new StructValue(value);
                }
                return result;
            }

            result = new ObjectRefValue();
        }

        if (value != null)
            result.SetValue(value);

        return result;
    }
}
