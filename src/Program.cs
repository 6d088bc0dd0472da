namespace NxtXbox
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The game is disposed when Run returns, which happens once the window closes or Exit
            // is called.
            using (Game1 game = new Game1())
            {
                game.Run();
            }
        }
    }
}
