/*
 * Starts the landing server with mono on a free local port before each test and kills it
 * afterwards, because xunit builds a new instance of the class for every test. While a game's
 * message box runs its own loop, a WinForms timer closes any open form that is not a GameWindow
 * and counts it. The tests then drive GameWindow through reflection: they call its private key,
 * paint and timer handlers and read or overwrite fields such as position, velocity and thrusterU.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MoonLanding;
using Xunit;

// One class: xunit runs classes in parallel, and these tests share the display.
public class GameWindowTests : IDisposable
{
    /// <summary>
    /// Lets reflection reach private and static members, both on GameWindow and on the internal
    /// Resources class.
    /// </summary>
    const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    readonly Process server;
    readonly string address;
    readonly System.Windows.Forms.Timer boxCloser = new System.Windows.Forms.Timer { Interval = 200 };
    /// <summary>
    /// Counts the boxes the timer has closed, so a test can assert how many boxes the game showed,
    /// for example one after a constructor that fails to reach the server.
    /// </summary>
    int boxes;

    public GameWindowTests()
    {
        int port = FreePort();
        address = "http://localhost:" + port;
        // UseShellExecute is false, so mono is started directly with the server path and the port
        // as its arguments.
        server = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LandingServer.exe") + " " + port) { UseShellExecute = false });
        // Waits up to 100 times 100 ms, about ten seconds, for the port to accept connections, and
        // goes on even if it never does.
        for (int i = 0; i < 100 && !Listening(port); i++)
            Thread.Sleep(100);

        // The game's message boxes run their own message loop, in which this timer closes and counts them.
        boxCloser.Tick += (sender, e) =>
        {
            // ToList takes a snapshot of the forms first, because closing a form changes
            // Application.OpenForms while it is being enumerated.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => !(form is GameWindow)).ToList())
            {
                boxes++;
                box.Close();
            }
        };
        boxCloser.Start();
    }

    public void Dispose()
    {
        boxCloser.Dispose();
        server.Kill();
    }

    [Fact]
    public void EntryPointFliesAutomaticallyToALanding()
    {
        // Application.Run in Main returns only when the window closes, so these assertions run
        // after the automatic flight has ended.
        typeof(GameWindow).Assembly.EntryPoint.Invoke(null, new object[] { new[] { address, "Automatic" } });

        Assert.Equal(1, boxes);
        Assert.Equal("Přistál", new WebClient { Encoding = Encoding.UTF8 }.DownloadString(address + "/stav?id=1"));
    }

    [Fact]
    public void UpKeyFiresTheUpThrusterOnlyInInteractiveMode()
    {
        // Disposed, so that their timers poll no more in a later test's message loop.
        using (var window = new GameWindow(address, LandingMode.Interactive))
        using (var automatic = new GameWindow(address, LandingMode.Automatic))
        {
            Call(window, "OnKeyDown", new KeyEventArgs(Keys.Up));
            // Each poll sleeps 110 ms first, so the server sees more than 0.1 s pass between
            // requests while the up thruster is on.
            Poll(window, 3);
            Assert.True(((PointF)Get(window, "velocity")).Y > 0);

            // The painted picture must hold the up arrow's top-left pixel at (165, 220) while the
            // thruster fires, and a fully transparent pixel at (125, 220).
            var picture = new Bitmap(300, 300);
            using (var graphics = Graphics.FromImage(picture))
                Call(window, "OnPaint", new PaintEventArgs(graphics, new Rectangle(0, 0, 300, 300)));
            var arrowUp = (Bitmap)typeof(GameWindow).Assembly.GetType("MoonLanding.Properties.Resources").GetProperty("arrow_up", Members).GetValue(null);
            Assert.Equal(arrowUp.GetPixel(0, 0), picture.GetPixel(165, 220));
            Assert.Equal(0, picture.GetPixel(125, 220).A);

            Call(window, "OnKeyUp", new KeyEventArgs(Keys.Up));
            // Ten polls after the key is released leave only gravity acting, so the vertical
            // velocity turns negative.
            Poll(window, 10);
            Assert.True(((PointF)Get(window, "velocity")).Y < 0);

            // In Automatic mode a key neither fires a thruster nor sends a request that would change the state.
            SetPosition(automatic, new PointF(5, 6));
            Call(automatic, "OnKeyDown", new KeyEventArgs(Keys.Up));
            // thrusterU stays 0, and the overwritten position survives, which shows that no server
            // answer was applied.
            Assert.Equal(0, Get(automatic, "thrusterU"));
            Assert.Equal(new PointF(5, 6), Get(automatic, "position"));
        }
    }

    [Fact]
    public void UnreachableServerShowsAnErrorAndKeepsTheState()
    {
        // Nothing listens on a freshly freed port, so the constructor's first request fails and
        // shows the one error box.
        using (var window = new GameWindow("http://localhost:" + FreePort(), LandingMode.Interactive))
        {
            Assert.Equal(1, boxes);

            // The timer runs on, and polls no more while the box is open.
            SetPosition(window, new PointF(5, 6));
            // The handler takes a sender and EventArgs, and a null sender is accepted.
            Call(window, "updateLoop_Tick", null, EventArgs.Empty);
            Assert.Equal(2, boxes);
            Assert.Equal(new PointF(5, 6), Get(window, "position"));
        }
    }

    static void Poll(GameWindow window, int times)
    {
        for (int i = 0; i < times; i++)
        {
            // More than 100 ms must pass between ticks for each request to move the game on.
            Thread.Sleep(110);
            Call(window, "updateLoop_Tick", null, EventArgs.Empty);
        }
    }

    static object Get(GameWindow window, string field) => typeof(GameWindow).GetField(field, Members).GetValue(window);

    static void SetPosition(GameWindow window, PointF position) => typeof(GameWindow).GetField("position", Members).SetValue(window, position);

    static void Call(GameWindow window, string method, params object[] arguments) => typeof(GameWindow).GetMethod(method, Members).Invoke(window, arguments);

    static int FreePort()
    {
        // Port 0 lets the operating system choose an unused port, and the listener is stopped so
        // that the server can bind to it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static bool Listening(int port)
    {
        // A connection that succeeds means the server is listening, and a SocketException means it
        // is not listening yet.
        try { new TcpClient("localhost", port).Close(); return true; }
        catch (SocketException) { return false; }
    }
}
