namespace PstSplit.ToolDetails
{
    /// <summary>
    /// The tool's names and the ids under which it asks the licence library.
    /// </summary>
    public static class CToolDetails
    {
        /// <summary>The caption of every message box.</summary>
        public static string ToolTile = "PST Splitter";
        public static string ToolName = "PST Splitter";
        public static int ToolId = 1;
        public static int ModuleId = 1;
        public static string ModuleName = "PST Split";
    }
}
