// Stand-in for CefGlue's namespace CefGlue.Note (CefGlue.dll). miriDor imports the namespace and uses
// nothing from it; this type only makes the namespace exist.
namespace CefGlue.Note
{
    internal static class NamespaceMarker
    {
    }
}
