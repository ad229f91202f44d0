namespace Fifteen{
#if WINDOWS || XBOX
    static class Program{
        static void Main(string[] args){
            using (MainGame game = new MainGame()){
                game.Components.Add(new StandInGamePad(game));
                game.Run();
            }
        }
    }
#endif
}
