namespace RaldaRix.Services
{
    /// <summary>
    /// A command typed at the AutoCAD command line: its name, then the answers to its prompts
    /// ("" is an Enter).
    /// </summary>
    public sealed class ServiceAction
    {
        public string Name { get; set; }
        public string[] Args { get; set; }
    }
}
