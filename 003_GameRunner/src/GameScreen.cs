namespace GameRunner
{
    /// <summary>The screens the client can show.</summary>
    public enum GameScreen
    {
        /// <summary>
        /// Cartridge is the zero value, so default(GameScreen) is Cartridge.
        /// </summary>
        Cartridge,
        Splash,
        Menu,
        Loading,
        Playing,
        Tokens,
        About,
        Load,
        Help,
        Settings,
        Playthrough,
    }
}
