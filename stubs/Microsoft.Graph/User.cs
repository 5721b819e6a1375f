// Stand-in for Microsoft.Graph.User (the package can't be had here, see README.md): only the
// members the library calls.
namespace Microsoft.Graph
{
    public class User
    {
        public string Mail { get; set; }
    }
}
