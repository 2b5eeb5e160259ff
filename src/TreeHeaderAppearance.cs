namespace alreTia
{
    /// <summary>
    /// How a folder node of the library tree is drawn: the font of its header and action buttons,
    /// and whether it gets the "add to list" menu and buttons at all.
    /// </summary>
    public class TreeHeaderAppearance
    {
        public string FontFamily { get; set; } = "Segoe UI";
        public bool HideAddButton { get; set; }
    }
}
