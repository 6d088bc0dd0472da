using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace NxtXbox
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        Connection theCon;
        float oldX = 0;
        float oldR = 0;
        float oldL = 0;

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            theCon = new Connection("localhost", 3000);
            
                // Update runs about every 400 ms, so the bridge receives roughly two and a half
                // commands per second.
                TargetElapsedTime = TimeSpan.FromMilliseconds(400); 

        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // The back buffer is resized after base initialization and takes effect through
            // ApplyChanges.
            base.Initialize();
            graphics.PreferredBackBufferHeight = 300;
            graphics.PreferredBackBufferWidth = 300;
            graphics.ApplyChanges();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Allows the game to exit
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                this.Exit();

            GamePadState padState = GamePad.GetState(PlayerIndex.One);

            float left = padState.ThumbSticks.Left.Y;
            float right = padState.ThumbSticks.Right.X;

            // Left Y in -1..1 becomes -100..100 while right X becomes only -10..10; full forward
            // with half right steer gives "xbox360;100;5".
            string outputstring = "xbox360;" + Math.Round((left*100)) + ";" + Math.Round((right*10));
            Console.WriteLine(outputstring);
            // Sent without a delimiter or newline, so the receiver must split messages itself.
            theCon.sendData(outputstring);

            base.Update(gameTime);
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            try
            {
                // The image is reloaded from disk every frame so the newest snapshot is shown; any
                // failure, including a missing file, just skips drawing it.
                Texture2D SampleImage = Texture2D.FromFile(graphics.GraphicsDevice, "E:\\webcam\\IMAGE.JPG");
                spriteBatch.Begin();
                // The snapshot is stretched to fill the 300x300 window regardless of its size.
                spriteBatch.Draw(SampleImage, new Rectangle(0, 0, 300, 300), Color.White);
                spriteBatch.End();
                SampleImage.Dispose();
            }
            catch (System.Exception e) { }

            base.Draw(gameTime);
        }

        
    }

    class Connection
    {
        private TcpClient client;
        public Connection(String host, int port)
        {
            try
            {
                client = new TcpClient();
                // A connection failure is reported, leaving the client unconnected, and the object
                // is still created.
                client.Connect(host, port);
            }
            catch (System.Exception e) { Console.WriteLine(e.Message); }
        }

        public void sendData(String data)
        {
            // Nothing is sent without a bridge; a failed write reports and leaves the client unconnected.
            if (!client.Connected)
                return;
            Stream stream = client.GetStream();
            // ASCII encoding turns any non-ASCII character into a question mark.
            byte[] ba = Encoding.ASCII.GetBytes(data);
            try
            {
                stream.Write(ba, 0, ba.Length);
            }
            catch (IOException e) { Console.WriteLine(e.Message); }
        }
    }
}
