using Xunit;

// The board stand-in and GTK are shared by the whole run: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PritaRel.Tests
{
    /// <summary> Starts GTK once, for the tests that make widgets (under xvfb-run). </summary>
    public static class Gui
    {
        static bool s_started;
        public static void Init()
        {
            if (!s_started) { Gtk.Application.Init(); s_started = true; }
        }
    }
}
