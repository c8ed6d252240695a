/*
 * Peels array, by-ref and pointer wrappers off reflection Types and puts them back. GetModifiers
 * pushes them outermost first, so ApplyModifiers pops the innermost first and rebuilds the same
 * shape around any element type. For int*[], the stack holds array then pointer, and applying it
 * to long gives long*[].
 */
using System;

internal static class TypeModifierResolver
{
    public static Type GetUnderlyingType(Type type)
    {
        // Unwraps every layer, so int[][] and int[]& both yield int.
        while (type.IsByRef || type.IsArray || type.IsPointer)
            type = type.GetElementType();

        return type;
    }

    public static ArrayStack<PoseClip> GetModifiers(Type type)
    {
        var kinds = new ArrayStack<PoseClip>();

        while (true)
        {
            if (type.IsArray)
            {
                kinds.Push(new PoseClip
                {
                    Kind = Joint.SizeOfArray,
                    Rank = type.GetArrayRank(),
                });
            }
            else if (type.IsByRef)
            {
                kinds.Push(new PoseClip
                {
                    Kind = Joint.SizeOfRef
                });
            }
            else if (type.IsPointer)
            {
                kinds.Push(new PoseClip
                {
                    Kind = Joint.SizeOfPointer
                });
            }
            else break;

            type = type.GetElementType();
        }

        return kinds;
    }

    public static Type ApplyModifiers(Type type, ArrayStack<PoseClip> kinds)
    {
        var result = type;

        // Pops until the stack is empty, so the caller's stack is consumed.
        while (kinds.Count > 0)
        {
            var kind = kinds.Pop();

            switch (kind.Kind)
            {
                case Joint.SizeOfArray:
                    // Rank 1 uses the parameterless overload because MakeArrayType(1) produces a
                    // distinct variable-bound array type rather than T[].
                    if (kind.Rank == 1)
                    {
                        result = result.MakeArrayType();
                    }
                    else
                    {
                        result = result.MakeArrayType(kind.Rank);
                    }
                    break;
                case Joint.SizeOfRef:
                    result = result.MakeByRefType();
                    break;
                case Joint.SizeOfPointer:
                    result = result.MakePointerType();
                    break;
            }
        }

        return result;
    }
}
