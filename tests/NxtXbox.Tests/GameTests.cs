/*
 * Runs the game once in this process against a local listener that stands in for the bridge. A
 * component writes a solid-colour snapshot, drives a virtual SDL pad on fixed frames and copies
 * each drawn frame. GameRun is an xUnit class fixture, so one run is shared by the tests. Its
 * constructor waits for the game to connect, runs the game until it exits, then keeps every byte
 * the game sent. The tests check that record: the stick messages, the frame the run stopped on,
 * the pixels and the texture release. One test instead starts the program as a separate process,
 * with no bridge or with one that hangs up at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace NxtXbox.Tests
{
    /// <summary>
    /// Runs the game once, as Program does, with a listener for the bridge and a virtual pad.
    /// </summary>
    public class GameRun
    {
        public const string Snapshot = "E:\\webcam\\IMAGE.JPG";
        /// <summary>
        /// A flat colour, so every pixel of the drawn snapshot can be compared with it despite JPEG
        /// loss.
        /// </summary>
        public static readonly Color Colour = new Color(40, 160, 80);
        /// <summary>
        /// Back is pressed on update BackFrame; Cap exits the game if Back does not, so a failing
        /// run still ends.
        /// </summary>
        public const int BackFrame = 7, Cap = 20;
        public string Sent;
        public Player Pad;

        public GameRun()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 3000);
            listener.Start();
            // AcceptTcpClient blocks until a client connects, after the game is built and before
            // Run; a game that never connects hangs the fixture.
            using (Game1 game = new Game1())
            using (TcpClient bridge = listener.AcceptTcpClient())
            {
                // Stopping frees port 3000 for Drive_RunsOnWithoutBridge, while the accepted
                // connection stays open.
                listener.Stop();
                game.Components.Add(Pad = new Player(game));
                try { game.Run(); }
                finally { File.Delete(Snapshot); }
                // Available counts the bytes already received and unread, so this takes everything
                // the game sent without waiting for more.
                byte[] ba = new byte[bridge.Available];
                bridge.GetStream().ReadExactly(ba);
                Sent = Encoding.ASCII.GetString(ba);
            }
        }

        /// <summary>
        /// Runs after the game's own Update and Draw: writes the snapshot, plays the pad, keeps the window.
        /// </summary>
        public class Player : DrawableGameComponent
        {
            const string Sdl = "libSDL2-2.0.so.0";
            [DllImport(Sdl)] static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);
            [DllImport(Sdl)] static extern IntPtr SDL_JoystickOpen(int index);
            [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
            [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

            public int Frames;
            public bool Released = true;
            /// <summary>
            /// Each Draw fills this from a back buffer of 300 by 300 pixels; after the run it holds
            /// the last frame drawn.
            /// </summary>
            public Color[] Window = new Color[300 * 300];
            IntPtr joystick;

            public Player(Game game) : base(game) { }

            public override void Initialize()
            {
                // Written during initialization so the file exists before the first Update; the
                // finally in GameRun deletes it.
                Texture2D texture = new Texture2D(GraphicsDevice, 4, 4);
                texture.SetData(Enumerable.Repeat(Colour, 16).ToArray());
                using (Stream file = File.Create(Snapshot))
                    texture.SaveAsJpeg(file, 4, 4);
            }

            public override void Update(GameTime gameTime)
            {
                // The game sees a change from its next frame on.
                Frames++;
                // The attached device's index is opened, and the handle is kept for every later
                // axis and button call.
                if (Frames == 1)
                    joystick = SDL_JoystickOpen(SDL_JoystickAttachVirtual(1, 6, 15, 0));
                // Extreme values; Drive_SendsSticksToBridge expects 100;10 from them, and -34;-3
                // from the half values two frames later.
                if (Frames == 3)
                    sticks(-32768, 32767);
                if (Frames == 5)
                    sticks(16384, -16384);
                if (Frames == BackFrame)
                {
                    // The sticks return to rest before Back is pressed, which gives the final 0;0
                    // message.
                    sticks(0, 0);
                    SDL_JoystickSetVirtualButton(joystick, 4, 1);
                }
                if (Frames == Cap)
                    Game.Exit();
            }

            void sticks(short leftY, short rightX)
            {
                SDL_JoystickSetVirtualAxis(joystick, 1, leftY);
                SDL_JoystickSetVirtualAxis(joystick, 2, rightX);
            }

            public override void Draw(GameTime gameTime)
            {
                // Reads the frame after the game drew it. A null slot 0 counts as released, like a
                // disposed texture, since null != false; one live texture leaves Released false
                // for good.
                GraphicsDevice.GetBackBufferData(Window);
                // The game's sprite batch leaves the snapshot it drew in slot 0.
                Released &= GraphicsDevice.Textures[0]?.IsDisposed != false;
            }
        }
    }

    /// <summary>
    /// One GameRun is built for the whole class, so every test here reads the same run.
    /// </summary>
    public class GameTests : IClassFixture<GameRun>
    {
        readonly GameRun run;
        public GameTests(GameRun run) { this.run = run; }

        [Fact]
        public void Drive_SendsSticksToBridge()
        {
            string[] sent = run.Sent.Split("xbox360;", StringSplitOptions.RemoveEmptyEntries);
            // The game sends a message each frame, so consecutive repeats are collapsed: 0;0, 0;0,
            // 100;10 becomes 0;0, 100;10.
            string[] collapsed = sent.Where((s, i) => i == 0 || s != sent[i - 1]).ToArray();
            Assert.Equal(new[] { "0;0", "100;10", "-34;-3", "0;0" }, collapsed);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Drive_RunsOnWithoutBridge(bool dropsAfterConnect)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 3000);
            // Without Start nothing listens and the connection is refused; with it, the connection
            // is accepted and closed at once.
            if (dropsAfterConnect)
                listener.Start();
            // A second game cannot run in this process, so the program runs on its own, without a pad.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NxtXbox.dll"));
            start.RedirectStandardOutput = true;
            using (Process game = Process.Start(start))
            {
                if (dropsAfterConnect)
                {
                    listener.AcceptTcpClient().Close();
                    listener.Stop();
                }
                int sent = 0, reported = 0;
                string line;
                // Counts lines until four messages arrive; a null from ReadLine means the process
                // ended, and sent stays under 4.
                while (sent < 4 && (line = game.StandardOutput.ReadLine()) != null)
                    if (line.StartsWith("xbox360;"))
                        sent++;
                    else
                        reported++;
                game.Kill();
                Assert.Equal(4, sent);
                // Exactly one other line must come before the fourth message.
                Assert.Equal(1, reported);
            }
        }

        [Fact]
        public void Exit_BackEndsRun()
        {
            // Back is seen one update after it is pressed, so the run stops on frame 8, with one
            // extra update allowed.
            Assert.InRange(run.Pad.Frames, GameRun.BackFrame + 1, GameRun.BackFrame + 2);
        }

        [Fact]
        public void Webcam_SnapshotFillsWindow()
        {
            // Top-left, top-right, centre, bottom-left and bottom-right pixels of the row-major
            // 300 by 300 buffer.
            foreach (int i in new[] { 0, 299, 150 * 300 + 150, 299 * 300, 300 * 300 - 1 })
            {
                Color c = run.Pad.Window[i], want = GameRun.Colour;
                // A summed channel difference below 24 allows for JPEG loss.
                Assert.True(Math.Abs(c.R - want.R) + Math.Abs(c.G - want.G) + Math.Abs(c.B - want.B) < 24, c + " at " + i);
            }
            Assert.True(run.Pad.Released, "a snapshot outlives its frame");
        }
    }
}
