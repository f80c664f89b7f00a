/*
 * Two plain data holders describing an external tool. Both constructors set every string property
 * to an empty string, so readers get empty text rather than null unless they assign null
 * themselves.
 */
namespace Festplattenwarner
{
    internal sealed class ExternalToolInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Arguments { get; set; }

        public ExternalToolInfo()
        {
            Name = "";
            Path = "";
            Arguments = "";
        }
    }

    /// <summary>
    /// Found stays false until someone sets it.
    /// </summary>
    internal sealed class ExternalToolProbe
    {
        public bool Found { get; set; }
        public string Name { get; set; }
        public string Executable { get; set; }
        public string Arguments { get; set; }
        public string Path { get; set; }
        public string Source { get; set; }
        public string LastTest { get; set; }

        public ExternalToolProbe()
        {
            Name = "";
            Executable = "";
            Arguments = "";
            Path = "";
            Source = "";
            LastTest = "";
        }
    }
}
