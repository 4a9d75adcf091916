namespace RenList_Reloaded
{
    /// <summary>
    /// Picks the language table named by the "language" setting; English when it is unset or
    /// unknown.
    /// </summary>
    public static class Translation
    {
        public static string GetString(StringType Type)
        {
            switch (Configuration.ReadValue("language"))
            {
                case "French":
                    return French.GetTranslation(Type);
                case "Turkish":
                    return Turkish.GetTranslation(Type);
                default:
                    return English.GetTranslation(Type);
            }
        }
    }
}
