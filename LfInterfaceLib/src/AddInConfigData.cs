/*
 * Plain settable string properties carry configuration for running an add-in command; the empty
 * constructor leaves every property null until a caller assigns it.
 */
namespace LfInterfaceLib
{
    public class AddInConfigData
    {
        public AddInConfigData()
        {

        }

        public string Parameters { get; set; }

        public string CommandFullClassName { get; set; }

        public string CommandAssemblyName { get; set; }

        public string AssemblyPath { get; set; }

        public string InputLocation { get; set; }

        public string OutputLocation { get; set; }

        public string ModelFilePath { get; set; }
    }
}
