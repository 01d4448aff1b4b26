using System;
using System.Windows.Forms;

namespace MoonLanding
{
    static class Program
    {
        // Arguments: the server address, then the optional mode (Interactive or Automatic).
        [STAThread]
        static void Main(string[] args)
        {
            LandingMode mode = args.Length > 1 ? (LandingMode)Enum.Parse(typeof(LandingMode), args[1]) : LandingMode.Interactive;

            Application.Run(new GameWindow(args[0], mode));
        }
    }
}
