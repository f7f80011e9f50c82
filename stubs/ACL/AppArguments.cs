// Stands in for the maker's ACL.Sys.AppArguments: the program's arguments of the form Name=value.
using System.Linq;

namespace ACL.Sys
{
    public class AppArguments
    {
        private readonly string[] args;

        public AppArguments(string[] args)
        {
            this.args = args;
        }

        public string this[string name]
        {
            get { return args.Where(arg => arg.StartsWith(name + "=")).Select(arg => arg.Substring(name.Length + 1)).LastOrDefault(); }
        }
    }
}
