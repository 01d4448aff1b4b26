using System.Drawing;

namespace MoonLanding.Properties
{
    // The images that GameWindow draws, loaded from the PNGs embedded from src/Resources.
    internal static class Resources
    {
        internal static Image lunar_lander { get { return Load("lunar_lander"); } }
        internal static Image arrow_left { get { return Load("arrow_left"); } }
        internal static Image arrow_up { get { return Load("arrow_up"); } }
        internal static Image arrow_right { get { return Load("arrow_right"); } }

        private static Image Load(string name)
        {
            return Image.FromStream(typeof(Resources).Assembly.GetManifestResourceStream("MoonLanding.Resources." + name + ".png"));
        }
    }
}
