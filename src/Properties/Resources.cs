using System.Drawing;

namespace MoonLanding.Properties
{
    // The images that GameWindow draws, loaded once from the PNGs embedded from src/Resources.
    internal static class Resources
    {
        internal static Image lunar_lander { get; } = Load("lunar_lander");
        internal static Image arrow_left { get; } = Load("arrow_left");
        internal static Image arrow_up { get; } = Load("arrow_up");
        internal static Image arrow_right { get; } = Load("arrow_right");

        private static Image Load(string name)
        {
            return Image.FromStream(typeof(Resources).Assembly.GetManifestResourceStream("MoonLanding.Resources." + name + ".png"));
        }
    }
}
