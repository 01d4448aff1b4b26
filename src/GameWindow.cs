/*
 * Runs a moon-landing client window that polls an HTTP server for the lander's state and draws it.
 * The constructor sends a start request, and a WinForms timer then calls UpdateFromServer on each
 * tick and repaints. In Interactive mode, key presses set three thruster flags and send them to
 * the server at once. In Automatic mode, UpdateFromServer computes those flags itself before each
 * request. The position, velocity, fuel, pad edges and id fields are shared state:
 * UpdateFromServer overwrites them, and the paint handler and autopilot read them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace MoonLanding
{
    /// <summary>
    /// Automatic makes both key handlers return early and turns on the autopilot branch in
    /// UpdateFromServer.
    /// </summary>
    public enum LandingMode
    {
        Interactive,
        Automatic
    }

    public class GameWindow : Form
    {
        private string address;
        private LandingMode mode;

        /// <summary>
        /// Filled in from the first response line and sent back as the id query value on every
        /// later request.
        /// </summary>
        private uint id;

        private PointF position;
        private PointF velocity;
        private float fuel;

        private float landingPosL;
        private float landingPosR;

        private int thrusterL;
        private int thrusterR;
        private int thrusterU;

        private Image landerImg;

        private Timer updateLoop;

        /// <summary>
        /// Every world-to-screen coordinate in the paint handler is multiplied by this value.
        /// </summary>
        private float scale = 1f;
        private float offsetX = 0f;

        private IContainer components = null;

        public GameWindow(string host, LandingMode _mode)
        {
            InitializeComponent();

            landerImg = Properties.Resources.lunar_lander;

            address = host;
            mode = _mode;

            this.Paint += new PaintEventHandler(GameWindow_Paint);

            // Runs before the timer is enabled, so the id and state fields are set before the
            // first tick. The start request skips the autopilot because `start` is true.
            UpdateFromServer(true);

            updateLoop.Enabled = true;
        }

        private void GameWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Keys are ignored here so they cannot override the autopilot's flags.
            if (mode == LandingMode.Automatic)
                return;

            switch (e.KeyCode)
            {
                case Keys.Up:
                    thrusterU = 1;
                    break;
                case Keys.Left:
                    thrusterL = 1;
                    break;
                case Keys.Right:
                    thrusterR = 1;
                    break;
            }

            // Sends all three flags on every key event, not only the one that changed.
            UpdateFromServer(false, "&nahoru=" + thrusterU + "&doleva=" + thrusterL + "&doprava=" + thrusterR);
        }

        private void GameWindow_KeyUp(object sender, KeyEventArgs e)
        {
            if (mode == LandingMode.Automatic)
                return;

            switch (e.KeyCode)
            {
                case Keys.Up:
                    thrusterU = 0;
                    break;
                case Keys.Left:
                    thrusterL = 0;
                    break;
                case Keys.Right:
                    thrusterR = 0;
                    break;
            }

            UpdateFromServer(false, "&nahoru=" + thrusterU + "&doleva=" + thrusterL + "&doprava=" + thrusterR);
        }

        private void GameWindow_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.DrawLine(Pens.Black, offsetX + landingPosL * scale, 200 * scale, landingPosR * scale, 200 * scale);
            // The Y axis is flipped for the screen: at scale 1, position.Y = 10 puts the 20-pixel
            // image's bottom edge at y = 200, which is the pad line.
            e.Graphics.DrawImage(landerImg, (position.X - 10) * scale + offsetX, (190 - position.Y) * scale, 20 * scale, 20 * scale);

            e.Graphics.DrawRectangle(Pens.Black, 5, 205, 70, 20);
            // The bar is full at fuel 20. For example, fuel 10 gives 10/20·69 = 34.5 pixels.
            e.Graphics.FillRectangle(Brushes.Red, 6, 206, fuel / 20 * 69, 19);

            Font font = new Font(FontFamily.GenericSansSerif, 15);

            e.Graphics.DrawString("Velocity X: " + velocity.X, font, Brushes.Black, 5, 230);
            e.Graphics.DrawString("Velocity Y: " + velocity.Y, font, Brushes.Black, 5, 250);
            font.Dispose();

            // Each arrow is drawn only while its thruster flag is 1.
            if (thrusterL == 1)
            {
                e.Graphics.DrawImage(Properties.Resources.arrow_left, 110, 205, 30, 30);
            }
            if(thrusterU == 1)
                {
                e.Graphics.DrawImage(Properties.Resources.arrow_up, 150, 205, 30, 30);
            }
            if(thrusterR == 1)
                {
                e.Graphics.DrawImage(Properties.Resources.arrow_right, 190, 205, 30, 30);
            }


        }

        private void UpdateLocally(int timePassed)
        {
            float sec = (float)timePassed / 1000;

            position.X += velocity.X * timePassed;
        }

        private void UpdateFromServer(bool start, string thrusters = "")
        {
            // The autopilot runs on ticks only, and it replaces any thrusters string passed in.
            if (mode == LandingMode.Automatic && !start)
            {
                // Threshold on height above the base, from vertical speed. For example, velocity.Y
                // = -15 gives 225/7.5 = 30, so the up thruster fires once position.Y - 10 drops
                // below 30.
                float safeV = velocity.Y * velocity.Y / 7.5f;

                if (position.Y - 10 < safeV)
                {
                    thrusterU = 1;
                }
                // Cuts the up thruster once vertical speed is under 2. Otherwise the flag keeps
                // its value from the previous tick, because it is not reset like the side flags.
                if (Math.Abs(velocity.Y) < 2)
                    thrusterU = 0;

                thrusterL = 0;
                thrusterR = 0;

                // Steers toward the pad only while horizontal speed is under 15. If the lander is
                // not past a pad edge, it pushes against any drift faster than 4.
                if (position.X - 10 < landingPosL && Math.Abs(velocity.X) < 15)
                    thrusterR = 1;
                else if (position.X + 10 > landingPosR && Math.Abs(velocity.X) < 15)
                    thrusterL = 1;
                else if (velocity.X > 4)
                    thrusterL = 1;
                else if (velocity.X < -4)
                    thrusterR = 1;

                thrusters = "&nahoru=" + thrusterU + "&doleva=" + thrusterL + "&doprava=" + thrusterR;
            }

            // The start request carries no id. Every later request uses the stav path with the
            // current id.
            string request = start ? "start" : "stav?id=" + id;

            HttpWebRequest httpWebRequest = WebRequest.CreateHttp(address + "/" + request + thrusters);
            WebResponse webResponse;

            try
            {
                webResponse = httpWebRequest.GetResponse();
            }
            catch (Exception exc)
            {
                // The timer is stopped while the modal box is open, so ticks cannot re-enter this
                // method during it.
                updateLoop.Stop();
                MessageBox.Show("Failed to get response for given URL. " + exc.Message, "Exception caught", MessageBoxButtons.OK, MessageBoxIcon.Error);
                updateLoop.Start();
                return;
            }

            var stream = webResponse.GetResponseStream();
            var streamReader = new System.IO.StreamReader(stream);

            var statusLine = streamReader.ReadLine();

            // A first line that is not an unsigned integer is treated as the landing result: it is
            // shown, and the window closes.
            if (!uint.TryParse(statusLine, out id))
            {
                webResponse.Close();
                updateLoop.Stop();
                MessageBox.Show("Výsledek přistání: " + statusLine);
                Close();
                return;
            }

            // The lines that follow are "x y", "vx vy", fuel and "padLeft padRight", all parsed
            // with the invariant culture so '.' is the decimal separator.
            var posLine = streamReader.ReadLine().Split(' ');

            position.X = float.Parse(posLine[0], System.Globalization.CultureInfo.InvariantCulture);
            position.Y = float.Parse(posLine[1], System.Globalization.CultureInfo.InvariantCulture);

            var velLine = streamReader.ReadLine().Split(' ');

            velocity.X = float.Parse(velLine[0], System.Globalization.CultureInfo.InvariantCulture);
            velocity.Y = float.Parse(velLine[1], System.Globalization.CultureInfo.InvariantCulture);

            fuel = float.Parse(streamReader.ReadLine(), System.Globalization.CultureInfo.InvariantCulture);

            var landLine = streamReader.ReadLine().Split(' ');

            landingPosL = float.Parse(landLine[0], System.Globalization.CultureInfo.InvariantCulture);
            landingPosR = float.Parse(landLine[1], System.Globalization.CultureInfo.InvariantCulture);
            webResponse.Close();

        }

        private void updateLoop_Tick(object sender, EventArgs e)
        {
            // In Interactive mode this polls with no thruster parameters, and only key events send
            // them.
            UpdateFromServer(false);

            this.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            // components owns the timer, because the timer was created with it, so disposing
            // components disposes the timer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the timer in components, wires the tick and key handlers, and turns on double
        /// buffering for the per-tick repaint.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.updateLoop = new Timer(this.components);
            this.SuspendLayout();

            this.updateLoop.Tick += new EventHandler(this.updateLoop_Tick);

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 361);
            this.DoubleBuffered = true;
            this.Name = "GameWindow";
            this.Text = "GameWindow";
            this.KeyDown += new KeyEventHandler(this.GameWindow_KeyDown);
            this.KeyUp += new KeyEventHandler(this.GameWindow_KeyUp);
            this.ResumeLayout(false);
        }
    }
}
