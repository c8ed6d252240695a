/// <summary>
/// Names three size kinds: array, reference and pointer.
/// </summary>
internal enum Joint
{
    SizeOfArray,
    SizeOfRef,
    SizeOfPointer
}
