namespace telriNor.Language
{
    /// <summary>
    /// The wizard's resource strings. The resource file is not part of the source, so each string
    /// is its own key.
    /// </summary>
    public static class Strings
    {
        public static string Error { get { return "Error"; } }

        public static string BtnCancelText { get { return "BtnCancelText"; } }

        public static string BtnBackText { get { return "BtnBackText"; } }

        public static string BtnNextText { get { return "BtnNextText"; } }
    }
}
