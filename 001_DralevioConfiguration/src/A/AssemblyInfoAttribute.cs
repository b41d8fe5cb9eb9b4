/*
 * Marker attribute whose constructor takes one string and stores nothing.
 */
namespace A
{
    internal class AssemblyInfoAttribute : System.Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
