// Stand-in for the WebView2 renderer (package Microsoft.Web.WebView2), which cannot run under Mono.
// It renders no page: it paints the address it was given and how many times it was loaded, so a
// screenshot shows what the player holds. Only the members that Form1 calls are here.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private Uri source;
        private int loads;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                Reload();
            }
        }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }

        public void Reload()
        {
            loads++;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            e.Graphics.DrawString(
                "WebView2 (stand-in)\n" + source + "\ncaricamenti: " + loads,
                Font,
                Brushes.Black,
                20,
                20);
        }
    }
}
