/// <summary>
/// How the activation wizard shows a step. Never and Always are the names some steps use for a
/// step that offers a next step and for a final step that ends without activation.
/// </summary>
internal enum Session
{
    NextVisible,
    Accept,
    Cancel,
    NextNotAvailable,
    Never = NextVisible,
    Always = Cancel
}
