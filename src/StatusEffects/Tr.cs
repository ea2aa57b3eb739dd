namespace StatusEffects
{
    /// <summary>Texts shown on the badges. No translations ship, so T gives the text back.</summary>
    internal static class Tr
    {
        internal static string T(string text) => text;
        internal static string F(string format, params object[] args) => string.Format(T(format), args);
    }
}
