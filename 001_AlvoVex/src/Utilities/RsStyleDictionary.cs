namespace AlvoVex.Utilities
{
    /// <summary>
    /// Names of the dynamic styles that pages share. A page lists a name in its dynamic styles
    /// through nameof and keeps its variants in its own resources, for example
    /// "GeneralMediumButtonBase" and "GeneralMediumButton-tablet".
    /// </summary>
    public static class RsStyleDictionary
    {
        public const string GeneralMediumButton = nameof(GeneralMediumButton);
    }
}
