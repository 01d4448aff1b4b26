// Stand-in for the moon landing game server, which is not part of this project: it lets the client run,
// computing every answer from the client's requests. Usage: LandingServer.exe PORT
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;

namespace LandingServer
{
    class Game
    {
        public double X = 40, Y = 180, VX, VY, Fuel = 20;
        public int Up, Left, Right;
        public Stopwatch SincePrevious = Stopwatch.StartNew();
        public string Result;
    }

    static class Program
    {
        const double PadLeft = 100, PadRight = 200, Gravity = 1.62, UpThrust = 5.37, SideThrust = 2, Burn = 0.5;

        static void Main(string[] args)
        {
            var games = new List<Game>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();

            while (true)
            {
                var context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes(Answer(games, context.Request));
                context.Response.ContentLength64 = body.Length;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static string Answer(List<Game> games, HttpListenerRequest request)
        {
            if (request.Url.AbsolutePath == "/start")
            {
                games.Add(new Game());
                return State(games.Count, games[games.Count - 1]);
            }

            int id;
            if (request.Url.AbsolutePath != "/stav" || !int.TryParse(request.QueryString["id"], out id) || id < 1 || id > games.Count)
                return "Neznámá hra";

            Game game = games[id - 1];
            if (game.Result == null)
            {
                game.Up = Thruster(request, "nahoru", game.Up);
                game.Left = Thruster(request, "doleva", game.Left);
                game.Right = Thruster(request, "doprava", game.Right);
                Advance(game, Math.Min(game.SincePrevious.Elapsed.TotalSeconds, 0.1));
                game.SincePrevious.Restart();
            }
            return game.Result ?? State(id, game);
        }

        static int Thruster(HttpListenerRequest request, string name, int previous)
        {
            string value = request.QueryString[name];
            return value == null ? previous : int.Parse(value);
        }

        static void Advance(Game game, double seconds)
        {
            double ax = 0, ay = -Gravity;
            if (game.Fuel > 0)
            {
                ay += game.Up * UpThrust;
                ax += (game.Right - game.Left) * SideThrust;
                game.Fuel = Math.Max(0, game.Fuel - (game.Up + game.Left + game.Right) * Burn * seconds);
            }

            game.VX += ax * seconds;
            game.VY += ay * seconds;
            game.X += game.VX * seconds;
            game.Y += game.VY * seconds;

            // The craft's bottom edge is 10 below its centre.
            if (game.Y <= 10)
            {
                bool overPad = game.X - 10 >= PadLeft && game.X + 10 <= PadRight;
                game.Result = overPad && Math.Abs(game.VX) < 5 && Math.Abs(game.VY) < 5 ? "Přistál" : "Havaroval";
            }
        }

        static string State(int id, Game game)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}\n{1} {2}\n{3} {4}\n{5}\n{6} {7}",
                id, game.X, game.Y, game.VX, game.VY, game.Fuel, PadLeft, PadRight);
        }
    }
}
