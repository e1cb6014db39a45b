/*
 * Title, outer size and resizability that ChromiumDialog's constructor applies to its window.
 */
using CefGlue.Windows.Forms;

namespace miriDor.View.Chromium
{
    internal class DialogConfig
    {
        public string Title { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
        public bool Resizable { get; set; }
    }
}
