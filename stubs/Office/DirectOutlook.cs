// Stand-in for the namespace DirectOutlook, which the add-in imports (CommandFactory.cs, Calendar.cs)
// but takes nothing from; the library it came from is not here. One type makes the namespace exist.
namespace DirectOutlook
{
    internal static class NamespaceMarker
    {
    }
}
