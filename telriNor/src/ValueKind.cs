/// <summary>
/// The kind an EvalValue reports. The value classes come from several decompiled variants that
/// name the same kind differently; those names are aliases of one value here.
/// </summary>
internal enum ValueKind
{
    Boolean, Byte, SByte, Char, Int16, UInt16, Int32, UInt32, Int64, UInt64, Single, Double,
    IntPtr, UIntPtr, Enum, String, Object, Index, Indexed,
    CallFrame, ArrayCreation, FieldReference, MethodReference, IntegerEffectParameter,
    Reserved12, Reserved15, Reserved16, Reserved17, Reserved18, Reserved19, Reserved20, Reserved21,
    Short = Int16, UShort = UInt16, Int = Int32, UInt = UInt32, Long = Int64, ULong = UInt64,
    Float = Single, NativeInt = IntPtr, NativeUInt = UIntPtr, ObjectRef = Object, ObjectReference = Object
}
