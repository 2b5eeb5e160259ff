namespace alreTia.Services
{
    /// <summary>
    /// A language the UI can be shown in; FilePath is null for the built-in ones.
    /// </summary>
    public class LanguageInfo
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string NativeName { get; set; } = string.Empty;
        public string FlagEmoji { get; set; } = string.Empty;
        public string? FlagImagePath { get; set; }
        public string? FilePath { get; set; }
        public bool IsExternal { get; set; }
    }
}
