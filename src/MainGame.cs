/*
 * Runs a sliding fifteen-puzzle game as one XNA Game subclass built around the GameState state
 * machine: Update reads the chosen gamepad and moves between states, and Draw renders the 3D board
 * scene plus the overlay for the current state. The board is kept as tile-to-slot indices in tile,
 * with empty and selector naming slots; a slide animates over several updates in TileTranslating
 * before the indices are swapped and checked for a solved order. Puzzle images live in the puzzle
 * list, which grows at runtime with the signed-in gamer's picture, friends' pictures and paintings
 * saved from the PaintStudio. Some state changes happen during drawing: the startup logo ends in
 * Draw, and the camera flight in DrawScene hands off to NewGame or MainMenu. previousGamePadState
 * is refreshed at the end of every Update, so IsButtonDownOnce compares the pad against the
 * previous update.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

#endregion

namespace Fifteen
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class MainGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// One shared generator serves the music shuffle, the scramble moves in NewGame and the
        /// choice among the three move cues.
        /// </summary>
        private static System.Random random = new System.Random();

        /// <summary>
        /// track holds the eight songs loaded in LoadContent; trackRandomIndex is a shuffled order
        /// of their indices, and trackIndex is the position in that order, starting at -1 so the
        /// first increment plays position 0.
        /// </summary>
        List<Song> track = new List<Song>();
        List<int> trackRandomIndex = new List<int>();
        int trackIndex = -1;

        /// <summary>
        /// The enum's order matters only where a state is cast to and from int, as
        /// DialogBox.targetGameState is.
        /// </summary>
        enum GameState { StartUp, ActivationScreen, LoadingGamer, MainMenu, SubMenu_newgame, PaintStudio, PaintStudio_pausemenu, PaintStudio_savepuzzle, PaintStudio_loadpuzzle, HowToPlay, Credits, NewGame, ViewMatrixTranslation, InGame, TileTranslating, Finished, InGamePausemenu, DialogBox };
        /// <summary>
        /// previousGameState is where the in-game pause menu returns on resume; Draw also reads it
        /// to keep the finished-board effects and a steady clock while paused over a solved puzzle.
        /// </summary>
        GameState currentGameState, previousGameState;

        /// <summary>
        /// The back buffer is requested at this size, and ScreenHeight is the reference height
        /// ProportionalSize scales against.
        /// </summary>
        const int ScreenWidth = 1920;
        const int ScreenHeight = 1080;

        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        TextInput textInput = new TextInput();

        /// <summary>
        /// BackgroundMusicIsPlaying is the player's on or off choice. MusicStartIsRequested is set
        /// when Play is issued and cleared once MediaPlayer reports Playing, so the Stopped check
        /// in Update does not issue a second Play meanwhile. GamerDataChanged makes the activation
        /// screen re-read the signed-in gamer even when the same pad presses again.
        /// </summary>
        bool BackgroundMusicIsPlaying = false;
        bool MusicStartIsRequested = false;
        bool GamerDataChanged = true;

        /// <summary>
        /// XACT engine and banks for the sound cues; the emitter sits at the board centre and the
        /// listener follows the in-game camera, so the move cues get a 3D position.
        /// </summary>
        AudioEngine audioEngine;
        SoundBank soundBank;
        WaveBank waveBank;
        AudioEmitter audioEmitter;
        AudioListener audioListener;

        SignedInGamer signedInGamer;
        /// <summary>
        /// player is the pad chosen on the activation screen; every input check reads this pad.
        /// </summary>
        PlayerIndex player;
        /// <summary>
        /// The pad state from the end of the last Update, the baseline for every press or release
        /// edge.
        /// </summary>
        GamePadState previousGamePadState;

        /// <summary>
        /// Seconds since the game started, set in UpdateVariables; the logo zoom, text waves,
        /// spinning selector and sky rotation all run from it.
        /// </summary>
        float totalGameTime = 0;
        /// <summary>
        /// currentDialogBox indexes dialogBox: 0 is the profile-changed notice, 1 the equal-pieces
        /// warning, 2 the trial notice for the paint studio.
        /// </summary>
        int currentDialogBox = 0;

        PaintStudio paintStudio;

        List<DialogBox> dialogBox = new List<DialogBox>();
        PauseMenu InGamePauseMenu;
        
        /// <summary>
        /// Index of the highlighted main menu item, 0 to 4, in the order of menuStrings in Draw.
        /// </summary>
        int currentMainMenuItem = 0;

        /// <summary>
        /// selector and empty are slot indices 0 to 15, read as row * 4 + column. empty is the gap;
        /// selector is the slot whose tile A slides into the gap.
        /// </summary>
        int selector, empty;
        /// <summary>
        /// Clock seconds for the running puzzle; set to 0 when a game starts and advanced in Draw
        /// while the board is in play.
        /// </summary>
        float activePuzzleTime = -1;
        /// <summary>
        /// True while the left shoulder is held in InGame; tiles are then drawn in solved order and
        /// moves are ignored.
        /// </summary>
        bool IsPreviewing = false;

        SpriteFont font, controllerFont;
        Texture2D blankTexture, startupLogoTexture, mainmenu_selectorTexture, help_boardTexture, arrowTexture;

        Model gameboardModel, tileModel, selectorModel, skysphereModel;

        /// <summary>
        /// Index into puzzle for the picture on the board and in the choose-puzzle preview.
        /// </summary>
        int activePuzzle = 0;
        /// <summary>
        /// While true, the choose-puzzle screen browses friends by selectedFriend instead of
        /// puzzles.
        /// </summary>
        bool isSelectingFriendGamerpicture = false;
        int selectedFriend = 0;
        FriendCollection friendCollection;

        /// <summary>
        /// Built-in pictures are added in LoadContent; a gamer picture is inserted at index 1, and
        /// friend pictures and saved paintings are appended at the end.
        /// </summary>
        List<Puzzle> puzzle = new List<Puzzle>();

        /// <summary>
        /// inGameCamPos and mainMenuCamPos are the two camera stations; both look at cameraLookAt,
        /// the board centre.
        /// </summary>
        Vector3 inGameCamPos;
        Vector3 mainMenuCamPos;
        Vector3 cameraLookAt;

        /// <summary>
        /// During ViewMatrixTranslation the camera sits at translatingViewCamPos and moves by
        /// translatingViewCamVelocity once per DrawScene call.
        /// </summary>
        Vector3 translatingViewCamPos;
        Vector3 translatingViewCamVelocity;
        Matrix view, projection;

        /// <summary>
        /// In-game camera offset that eases toward the right thumbstick's deflection in DrawScene.
        /// </summary>
        Vector3 cameraOffset = Vector3.Zero;
        /// <summary>
        /// While true, UpdateVariables advances the main menu camera's orbit; it stays false during
        /// play and the camera flights, so their target does not move.
        /// </summary>
        bool mainMenuCamMovement = false;
        /// <summary>
        /// 0 flies from the menu camera to the in-game camera, 1 flies back.
        /// </summary>
        int translationDirection;
        /// <summary>
        /// Orbit clock for the menu camera, counted only while mainMenuCamMovement is true.
        /// </summary>
        float mainMenuCamRotationTime = 0;

        /// <summary>
        /// Entries in order: the gap can take a tile from the left, from above, from the right,
        /// from below.
        /// </summary>
        List<bool> possibleMoves = new List<bool>(4);
        /// <summary>
        /// World positions of the sixteen board slots.
        /// </summary>
        Vector3[] tileStandardPositions = new Vector3[16];
        /// <summary>
        /// tile[n] is the slot holding tile n; the board is solved when tile[n] == n for every n.
        /// Tile 15 does not exist, its slot being the gap.
        /// </summary>
        int[] tile = new int[15];
        /// <summary>
        /// Offset of the sliding tile and the selector during TileTranslating, reset to zero when
        /// the slide ends.
        /// </summary>
        Vector3 tileTranslation = Vector3.Zero;

        /// <summary>
        /// True draws the scene from the main menu camera, false from the in-game camera with the
        /// thumbstick offset.
        /// </summary>
        bool cameraState = true;

        /// <summary>
        /// Sets up the graphics device for 1920x1080 and subscribes to the sign-in events before
        /// content loads.
        /// </summary>
        public MainGame()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";

            // Gamer services must be registered for SignedInGamer and Guide to work; base.Update
            // in UpdateVariables keeps the component updated.
            Components.Add(new GamerServicesComponent(this));
            // These events are static and fire for any controller, so both handlers filter on the
            // chosen player.
            SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
            SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(SignedInGamer_SignedOut);

            graphics.PreferredBackBufferWidth = ScreenWidth;
            graphics.PreferredBackBufferHeight = ScreenHeight;
            graphics.ApplyChanges();
        }

        /// <summary>
        /// When a gamer signs in on the active pad, the next activation-screen press reloads that
        /// gamer; outside startup and the activation screen the profile-changed dialog is shown,
        /// whose B or A goes back to the activation screen.
        /// </summary>
        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            if (e.Gamer.PlayerIndex == player)
            {
                GamerDataChanged = true;

                if (currentGameState != GameState.ActivationScreen && currentGameState != GameState.StartUp)
                {
                    currentDialogBox = 0;
                    currentGameState = GameState.DialogBox;
                }
            }
        }

        /// <summary>
        /// Same as sign-in, with the extra step of dropping the gamer picture from the puzzle list
        /// so index 1 no longer points at it.
        /// </summary>
        void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e)
        {
            if (e.Gamer.PlayerIndex == player)
            {
                GamerDataChanged = true;

                if (currentGameState != GameState.ActivationScreen && currentGameState != GameState.StartUp)
                {
                    // While the profile is still loading, endGetProfile has not inserted it yet.
                    bool profileLoaded = currentGameState != GameState.LoadingGamer;
                    currentDialogBox = 0;
                    currentGameState = GameState.DialogBox;

                    // Index 1 is where endGetProfile inserts the gamer picture, so this drops that
                    // entry when its owner signs out. Only a signed-in gamer who is not a guest
                    // has one, the same condition the main menu's B uses, once it has loaded.
                    if (signedInGamer != null && !signedInGamer.IsGuest && profileLoaded)
                    {
                        puzzle.RemoveAt(1);
                    }
                }
            }
        }

        protected override void Initialize()
        {

            base.Initialize();
        }

        protected override void LoadContent()
        {
            // The sprite batch is created once here and reused by every Draw call.
            spriteBatch = new SpriteBatch(GraphicsDevice);
            // Repeat is off because Update starts the next shuffled track itself when the player
            // stops.
            MediaPlayer.IsRepeating = false;
            MediaPlayer.Volume = 0.2f; // = quietish

            #region Music, Effects, FONT
            // Songs are loaded as track0 through track7 from the background music folder.
            int tracks = 8;
            for (int i = 0; i < tracks; i++)
            {
                track.Add(Content.Load<Song>(@"Audio\Backgroundmusic\track" + i));
            }

            // Builds a random order of 0 to 7 by drawing until every index appears once; a
            // repeated draw, such as a second 3 after 3, is skipped.
            while (trackRandomIndex.Count < tracks)
            {
                int tmp = random.Next(tracks);
                if (!trackRandomIndex.Contains(tmp))
                {
                    trackRandomIndex.Add(tmp);
                }
            }

            // XACT project, wave bank and sound bank are opened from the Content folder; the
            // engine is updated once here and then every frame in UpdateVariables.
            audioEngine = new AudioEngine(@"Content\Audio\Audio.xgs");
            waveBank = new WaveBank(audioEngine, @"Content\Audio\Wave Bank.xwb");
            soundBank = new SoundBank(audioEngine, @"Content\Audio\Sound Bank.xsb");
            audioEngine.Update();

            audioEmitter = new AudioEmitter();
            audioListener = new AudioListener();

            font = Content.Load<SpriteFont>("font");
            controllerFont = Content.Load<SpriteFont>(@"Sprites\xboxControllerSpriteFont");

            // A 1x1 white texture used as a solid rectangle of any size and colour by scaling it
            // and tinting it in the draw call.
            blankTexture = new Texture2D(this.graphics.GraphicsDevice, 1, 1);
            Color[] colourData = { Color.White };
            blankTexture.SetData(colourData);

            // Each dialog stores its return state as an int, cast back to GameState when the
            // dialog closes. Their order must match the currentDialogBox numbers used in Update
            // and Draw.
            dialogBox.Add(new DialogBox("Game Profile Changed", "Signed in player status on the active \ncontroller has changed. \nYou have been returned to the Activationscreen", (int)GameState.ActivationScreen));
            dialogBox.Add(new DialogBox("Paint Studio", "Puzzle contains pieces equal to each other.\nI recommend you paint a litte longer!", (int)GameState.PaintStudio));
            dialogBox.Add(new DialogBox("Buy Indie Game", "Paintstudio only availible in full version!", (int)GameState.ActivationScreen));

            // Three entries; Update's pause menu switch handles them as cases 0, 1 and 2.
            InGamePauseMenu = new PauseMenu(3, graphics.GraphicsDevice.Viewport, blankTexture, "Resume", "Restart", "Quit");
            #endregion

            #region Textures, models
            startupLogoTexture = Content.Load<Texture2D>(@"Sprites\startup_logo");
            mainmenu_selectorTexture = Content.Load<Texture2D>(@"Sprites\mainmenu_selector");
            arrowTexture = Content.Load<Texture2D>(@"Sprites\arrow");
            help_boardTexture = Content.Load<Texture2D>(@"Sprites\help_board");

            gameboardModel = Content.Load<Model>(@"Models\gameboard");
            tileModel = Content.Load<Model>(@"Models\tile");
            selectorModel = Content.Load<Model>(@"Models\selector");
            skysphereModel = Content.Load<Model>(@"Models\skysphere");
            #endregion

            #region Paint Studio
            // The paint studio receives the shared blank texture and its panel, marker, help and
            // grid sprites.
            paintStudio = new PaintStudio(graphics.GraphicsDevice, blankTexture,
                Content.Load<Texture2D>(@"Sprites\PaintStudio\sidepanel_right"),
                Content.Load<Texture2D>(@"Sprites\PaintStudio\sidepanel_right_selector"),
                Content.Load<Texture2D>(@"Sprites\PaintStudio\sidepanel_left"),
                Content.Load<Texture2D>(@"Sprites\PaintStudio\sidepanel_left_selector"),
                Content.Load<Texture2D>(@"Sprites\PaintStudio\bottompanel"),
                Content.Load<Texture2D>(@"Sprites\PaintStudio\bottompanel_selector"),
                Content.Load<Texture2D>(@"Sprites\PaintStudio\paintmarker_shape"),
                Content.Load<Texture2D>(@"Sprites\PaintStudio\paintmarker_colorpicker"),
                Content.Load<Texture2D>(@"Sprites\PaintStudio\helpscreen"),
                Content.Load<Texture2D>(@"Sprites\PaintStudio\grid")
            );
            #endregion

            #region Camera
            // The in-game camera sits above and in front of the board and looks at a point just
            // above its centre.
            inGameCamPos = new Vector3(0.0f, 15f, 12.5f);
            cameraLookAt = new Vector3(0.0f, 0.25f, 0.0f);
            // Same orbit formula as UpdateVariables, evaluated at angle (0 - 3) / 3 = -1 radian:
            // the local z is 9 - 2cos(-1), about 7.92, and the point is then rotated -1 radian
            // about Y.
            mainMenuCamPos = Vector3.Transform(new Vector3(0, 4, 9 - 2 * (float)Math.Cos((totalGameTime - 3) / 3)), Matrix.CreateRotationY((totalGameTime - 3) / 3));

            view = Matrix.CreateLookAt(mainMenuCamPos, cameraLookAt, Vector3.Up);
            // 45-degree field of view at the viewport's aspect ratio, drawing depths from 1 to
            // 200.
            projection = Matrix.CreatePerspectiveFieldOfView(
                MathHelper.PiOver4, graphics.GraphicsDevice.Viewport.AspectRatio,
                1.0f, 200.0f);

            // Cues played with the emitter sound from the board centre.
            audioEmitter.Position = cameraLookAt;
            #endregion

            #region tileStandardPositions, 1-15
            // Slot i lies in column i % 4 and row i / 4, two units apart from -3 to 3; slot 5 is
            // (-1, 1, -1) and slot 15 is (3, 1, 3). Tiles 0 to 14 start in their own slots.
            for (int i = 0; i < 16; i++)
            {
                tileStandardPositions[i] = new Vector3(-3 + (i % 4) * 2, 1.0f, -3 + (i / 4) * 2);
                if (i < 15)
                {
                    tile[i] = i;
                }
            }

            // The gap starts in the bottom-right slot with the selector just left of it.
            empty = 15;
            selector = 14;
            #endregion

            #region LoadingPuzzles
            // folder and name are parallel: entry i of each makes one puzzle, so the two arrays
            // must stay the same length and order.
            string[] folder = {
                                            "logo",                     //1
                                            "numbers",                  //2
                                            "paintstudio_ex1",          //3
                                            "crown",
                                            "cottage",
                                            "diamonds",
                                            "spider",
                                            "tictactoe",
                                            "bird",
                                            "eye",
                                            "fish",
                                            "keep_out",
                                            "monster",
                                            "hero",
                                            "bridge",
                                            "castle",
                                            "flowers",
                                            "highrise",
                                            "highway",
                                            "house",
                                            "lighthouse",
                                            "river",
                                            "checker"
                                        };

            string[] name = {"Logo",
                                          "Standard Numbers",
                                          "Paint Studio Example",
                                          "Crown",
                                          "Cottage",
                                          "Diamonds",
                                          "Spider",
                                          "Tic Tac Toe",
                                          "Bird",
                                          "Eye",
                                          "Fish",
                                          "Keep out",
                                          "Monster",
                                          "Hero",
                                          "Bridge",
                                          "Castle",
                                          "Flowers",
                                          "High-Rise Hotel",
                                          "Highway",
                                          "House",
                                          "Lighthouse",
                                          "River",
                                          "Checker"
                                         };

            // Every built-in puzzle is loaded from the Puzzles sprite folder with the same two
            // flags.
            for (int i = 0; i < folder.Length; i++)
            {
                puzzle.Add(new Puzzle(Content.Load<Texture2D>(@"Sprites\Puzzles\" + folder[i]), name[i], true, false, graphics.GraphicsDevice));
            }

            #endregion
        }

        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Completes the profile request begun on the activation screen: the gamer picture becomes
        /// puzzle 1, the friends list is fetched when the gamer is on Live, and the menu opens.
        /// </summary>
        private void endGetProfile(IAsyncResult result)
        {
            if (result.IsCompleted)
            {
                GamerProfile profile = signedInGamer.EndGetProfile(result);
                // Inserting at 1 shifts every later puzzle up by one, which is why the trial check
                // treats index 2 as the allowed puzzle when a gamer is signed in.
                puzzle.Insert(1, new Puzzle(profile.GamerPicture, "Gamerpicture", false, false, graphics.GraphicsDevice));

                if (signedInGamer.IsSignedInToLive)
                {
                    friendCollection = signedInGamer.GetFriends();
                }

                currentGameState = GameState.MainMenu;
            }
        }
        
        /// <summary>
        /// Completes a friend's profile request, appends that friend's picture as a new puzzle,
        /// selects it and returns to the choose-puzzle screen.
        /// </summary>
        private void endGetFriend(IAsyncResult result)
        {
            if (result.IsCompleted)
            {
                GamerProfile gamerprofile = signedInGamer.GetFriends()[selectedFriend].EndGetProfile(result);
                puzzle.Add(new Puzzle(gamerprofile.GamerPicture, friendCollection[selectedFriend].Gamertag + "'s Gamerpicture", false, true, graphics.GraphicsDevice));
                // The new picture is the last entry, so it becomes the selection.
                activePuzzle = puzzle.Count - 1;

                soundBank.PlayCue("forward");
                currentGameState = GameState.SubMenu_newgame;
            }
        }

        /// <summary>
        /// Runs the music, pauses play when focus is lost, handles the music toggle, then runs the
        /// current state's input and ends with UpdateVariables.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            #region Play/Pause Music
            if (MediaPlayer.GameHasControl)
            {
                // When the chosen music is on but the player has stopped and no start is pending,
                // the next position in the shuffled order plays, wrapping from 7 back to 0.
                if (!MusicStartIsRequested && BackgroundMusicIsPlaying && MediaPlayer.State == MediaState.Stopped)
                {
                    trackIndex++;
                    trackIndex %= trackRandomIndex.Count;
                    MediaPlayer.Play(track[trackRandomIndex[trackIndex]]);
                    MusicStartIsRequested = true;
                }

                // A start counts as done once the player reports Playing.
                if (BackgroundMusicIsPlaying && MediaPlayer.State == MediaState.Playing)
                {
                    MusicStartIsRequested = false;
                }
            }
            else
            {
                // When the game lacks control of the player, any pending start is forgotten so a
                // new one can be issued later.
                MusicStartIsRequested = false;
            }
            #endregion

            #region On focus lost handling
            // While the window is inactive a running game is switched to the pause menu,
            // remembering whether a tile was mid-slide. UpdateVariables still runs so the pad
            // baseline, camera and audio stay current, and input handling is skipped.
            if (!this.IsActive)
            {
                if (currentGameState == GameState.InGame)
                {
                    previousGameState = GameState.InGame;
                }
                if (currentGameState == GameState.TileTranslating)
                {
                    previousGameState = GameState.TileTranslating;
                }
                if (currentGameState == GameState.InGame || currentGameState == GameState.TileTranslating)
                {
                    currentGameState = GameState.InGamePausemenu;
                }

                UpdateVariables(gameTime);
                return;
            }
            #endregion

            #region Start/stop music by (Back) <-- Only for Xbox 360 Controller
            // Back toggles the music after startup, but not while a start is pending. Turning it
            // on starts the next shuffled track if the player is stopped; turning it off stops a
            // playing track.
            if (MediaPlayer.GameHasControl && !MusicStartIsRequested && IsButtonDownOnce(Buttons.Back))
                if (MediaPlayer.GameHasControl && this.currentGameState != GameState.StartUp)
                {
                    BackgroundMusicIsPlaying = !BackgroundMusicIsPlaying;
                    if (BackgroundMusicIsPlaying && MediaPlayer.State == MediaState.Stopped)
                    {
                        StartMusic();
                    }
                    else if (!BackgroundMusicIsPlaying && MediaPlayer.State == MediaState.Playing)
                    {
                        MediaPlayer.Stop();
                    }
                }
            #endregion

            switch (currentGameState)
            {
                #region ActivationScreen
                // Any of the four pads holding Start or A claims the game. The gamer is re-read
                // only for a different pad or after a sign-in change; a non-guest gamer goes
                // through LoadingGamer while the profile loads, others go straight to the menu.
                case GameState.ActivationScreen:

                    List<PlayerIndex> playerIndexList = new List<PlayerIndex>()
                    {
                        PlayerIndex.One,
                        PlayerIndex.Two,
                        PlayerIndex.Three,
                        PlayerIndex.Four
                    };

                    for (int i = 0; i < playerIndexList.Count; i++)
                    {
                        if (GamePad.GetState(playerIndexList[i]).IsButtonDown(Buttons.Start) ||
                            GamePad.GetState(playerIndexList[i]).IsButtonDown(Buttons.A))
                        {
                            // On a repeat press from the same pad with no sign-in change, the
                            // earlier signedInGamer and pad state are kept.
                            if (player != playerIndexList[i] || GamerDataChanged)
                            {
                                GamerDataChanged = false;

                                player = playerIndexList[i];
                                paintStudio.SetPlayerIndex(player);
                                signedInGamer = SignedInGamer.SignedInGamers[player];
                                previousGamePadState = GamePad.GetState(player);
                            }

                            currentGameState = GameState.MainMenu;

                            if (signedInGamer != null && !signedInGamer.IsGuest)
                            {
                                signedInGamer.BeginGetProfile(new AsyncCallback(endGetProfile), null);
                                currentGameState = GameState.LoadingGamer;
                            }

                            soundBank.PlayCue("forward");

                            // Leaves the pad scan once one pad has claimed the game; the break
                            // after the loop leaves the case.
                            break;
                        }
                    }

                    break;
                #endregion

                #region MainMenu
                // Triggers and the pad's up and down move the highlight with wraparound; B returns
                // to the activation screen, A picks an item.
                case GameState.MainMenu:

                    //Toggle new item
                    if (IsButtonDownOnce(Buttons.LeftTrigger) || IsButtonDownOnce(Buttons.DPadDown))
                    {
                        soundBank.PlayCue("menu");
                        currentMainMenuItem++;
                    }
                    else if (IsButtonDownOnce(Buttons.RightTrigger) || IsButtonDownOnce(Buttons.DPadUp))
                    {
                        soundBank.PlayCue("menu");
                        currentMainMenuItem--;
                    }
                    // C# keeps the sign in %, so -1 % 5 is -1 and is brought back to 4 below.
                    currentMainMenuItem %= 5;



                    if (currentMainMenuItem < 0)
                    {
                        currentMainMenuItem += 5;
                    }

                    //Return to Activation Screen
                    if (IsButtonDownOnce(Buttons.B))
                    {
                        // The gamer picture is removed under the same signed-in, non-guest
                        // condition under which endGetProfile inserted it, so the activation
                        // screen can insert it again.
                        if (signedInGamer != null && !signedInGamer.IsGuest)
                        {
                            puzzle.RemoveAt(1);
                        }

                        soundBank.PlayCue("back");
                        currentGameState = GameState.ActivationScreen;
                        currentMainMenuItem = 0;
                    }
                    //Select item
                    else if (GamePad.GetState(player).IsButtonUp(Buttons.A) && previousGamePadState.IsButtonDown(Buttons.A) && currentMainMenuItem == 2)
                    {
                        // Paint Studio is chosen on the frame A is released rather than pressed,
                        // so A is already up when the next state starts. In trial it shows dialog
                        // 2, retargeted here to return to the main menu.
                        if (Guide.IsTrialMode)
                        {
                            currentMainMenuItem = 0;
                            currentDialogBox = 2;
                            dialogBox[2].targetGameState = (int)GameState.MainMenu;
                            currentGameState = GameState.DialogBox;
                        }
                        else
                        {
                            currentMainMenuItem = 0;
                            paintStudio.DefaultSettings();
                            currentGameState = GameState.PaintStudio;
                        }
                    }
                    else
                    {
                        // Item 2 is handled by the release branch above, so it has no case here.
                        if (IsButtonDownOnce(Buttons.A))
                        {
                            soundBank.PlayCue("forward");
                            switch (currentMainMenuItem)
                            {
                                case 0:
                                    // Browsing starts at puzzle 1.
                                    activePuzzle = 1;
                                    currentGameState = GameState.SubMenu_newgame;
                                    break;
                                case 1:
                                    currentGameState = GameState.HowToPlay;
                                    break;

                                case 3:
                                    currentGameState = GameState.Credits;
                                    break;
                                case 4:
                                    this.Exit();
                                    break;
                            }
                        }
                        else
                        {
                            // With no selection this frame, X can open the Marketplace in a Live
                            // trial.
                            UpdateIsTrial();
                        }
                    }
                    break;
                #endregion

                #region How To Play
                case GameState.HowToPlay:

                    if (IsButtonDownOnce(Buttons.B))
                    {
                        soundBank.PlayCue("back");
                        currentGameState = GameState.MainMenu;
                    }
                    else
                    {
                        UpdateIsTrial();
                    }

                    break;
                #endregion

                #region Credits
                case GameState.Credits:

                    if (IsButtonDownOnce(Buttons.B))
                    {
                        soundBank.PlayCue("back");
                        currentGameState = GameState.MainMenu;
                    }
                    else
                    {
                        UpdateIsTrial();
                    }

                    break;
                #endregion

                #region SubMenu (new game)
                // Two modes share this state: browsing puzzles, or picking a friend whose gamer
                // picture becomes a new puzzle.
                case GameState.SubMenu_newgame:

                    if (isSelectingFriendGamerpicture)
                    {
                        if (IsButtonDownOnce(Buttons.DPadRight) || IsButtonDownOnce(Buttons.RightThumbstickRight))
                        {
                            soundBank.PlayCue("menu");
                            selectedFriend++;
                        }
                        else if (IsButtonDownOnce(Buttons.DPadLeft) || IsButtonDownOnce(Buttons.RightThumbstickLeft))
                        {
                            soundBank.PlayCue("menu");
                            selectedFriend--;
                        }

                        // Wraps the friend index at both ends, so right from the last friend goes
                        // to the first and left from the first to the last.
                        if (selectedFriend == friendCollection.Count)
                        {
                            selectedFriend = 0;
                        }
                        else if (selectedFriend == -1)
                        {
                            selectedFriend = friendCollection.Count - 1;
                        }

                        if (IsButtonDownOnce(Buttons.B) || IsButtonDownOnce(Buttons.Y))
                        {
                            soundBank.PlayCue("back");
                            isSelectingFriendGamerpicture = false;
                        }
                        else if (IsButtonDownOnce(Buttons.A))
                        {
                            // A trial on Live is sent to the Marketplace. Otherwise the friend's
                            // profile is requested, a message to that friend is composed in the
                            // Guide, and LoadingGamer waits for endGetFriend.
                            if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive)
                            {
                                Guide.ShowMarketplace(player);
                            }
                            else
                            {
                                soundBank.PlayCue("forward");
                                isSelectingFriendGamerpicture = false;
                                friendCollection[selectedFriend].BeginGetProfile(new AsyncCallback(endGetFriend), null);
                                Guide.ShowComposeMessage(player, "Hey " + friendCollection[selectedFriend].Gamertag + "! I just made a fifteen-puzzle of your Gamerpicture! If you want to solve mine, buy the Fifteen Indie Game from XBLM!", new List<Gamer>() { friendCollection[selectedFriend] });
                                currentGameState = GameState.LoadingGamer;
                            }
                        }
                    }
                    else
                    {
                        if (IsButtonDownOnce(Buttons.DPadRight) || IsButtonDownOnce(Buttons.RightThumbstickRight))
                        {
                            soundBank.PlayCue("menu");
                            activePuzzle++;
                        }
                        else if (IsButtonDownOnce(Buttons.DPadLeft) || IsButtonDownOnce(Buttons.RightThumbstickLeft))
                        {
                            soundBank.PlayCue("menu");
                            activePuzzle--;
                        }

                        // Same wraparound as for friends: stepping past the last puzzle gives
                        // index 0 and below 0 gives the last.
                        if (activePuzzle == puzzle.Count)
                        {
                            activePuzzle = 0;
                        }
                        else if (activePuzzle == -1)
                        {
                            activePuzzle = puzzle.Count - 1;
                        }

                        if (IsButtonDownOnce(Buttons.B))
                        {
                            soundBank.PlayCue("back");
                            currentGameState = GameState.MainMenu;
                            activePuzzle = 0;
                        }
                        else if (IsButtonDownOnce(Buttons.A))
                        {
                            // The full version may start any puzzle. A trial may start only index
                            // 1 with no gamer signed in, or index 2 with one, the place the second
                            // built-in picture takes after the gamer picture is inserted at 1.
                            if (Guide.IsTrialMode && (signedInGamer == null && activePuzzle == 1 || signedInGamer != null && activePuzzle == 2) || !Guide.IsTrialMode)
                            {
                                soundBank.PlayCue("forward");
                                // The menu orbit is frozen so the flight has a fixed start, then
                                // the camera covers the distance to the in-game station in 50
                                // equal steps.
                                mainMenuCamMovement = false;
                                translationDirection = 0;
                                translatingViewCamPos = mainMenuCamPos;
                                translatingViewCamVelocity = (inGameCamPos - translatingViewCamPos) / 50;
                                currentGameState = GameState.ViewMatrixTranslation;
                            }
                            else if (signedInGamer != null && signedInGamer.IsSignedInToLive)
                            {
                                Guide.ShowMarketplace(player);
                            }
                        }
                        else if (IsButtonDownOnce(Buttons.Y) && signedInGamer != null && signedInGamer.IsSignedInToLive && friendCollection != null && friendCollection.Count > 0)
                        {
                            // Friend picking needs a Live gamer with at least one friend, since
                            // the picker indexes friendCollection directly.
                            isSelectingFriendGamerpicture = true;
                        }
                        else if (IsButtonDownOnce(Buttons.X) && puzzle[activePuzzle].IsDeletable)
                        {
                            // Deleting steps the selection back one; the wraparound at the top of
                            // this state handles a result of -1 on the next update.
                            puzzle.RemoveAt(activePuzzle);
                            activePuzzle--;
                        }
                    }

                    break;
                #endregion

                #region NewGame
                // Scrambles the board from the solved order by random legal moves of the gap, then
                // starts the clock and play.
                case GameState.NewGame:
                    cameraState = false;
                    ResetPuzzle();

                    int j = 0;
                    int prevJ = -1;
                    int moves;

                    // A trial makes 20 moves, the full version 150.
                    if (Guide.IsTrialMode)
                    {
                        moves = 20;
                    }
                    else
                    {
                        moves = 150;
                    }

                    for (int k = 0; k < moves; k++)
                    {
                        // Which neighbours of the gap exist: for empty = 4, column 0 rules out the
                        // left, so only up, right and down are open.
                        possibleMoves = new List<bool>() { !(empty % 4 == 0), (empty - 4 >= 0), !(empty % 4 == 3), (empty + 4 <= 15) };
                        // Draws a direction until it is open and is not the reverse of the last
                        // move, so no move undoes the one before.
                        do
                        {
                            j = MainGame.random.Next(4);
                        }
                        while (!possibleMoves[j] || j == prevJ);

                        // Directions 0 to 3 take the tile left of, above, right of or below the
                        // gap.
                        if (j == 0)
                            selector = empty - 1;
                        if (j == 1)
                            selector = empty - 4;
                        if (j == 2)
                            selector = empty + 1;
                        if (j == 3)
                            selector = empty + 4;

                        // Finds the tile sitting in the chosen slot and moves it into the gap.
                        // From the solved board with j = 0: tile 14 sits in slot 14, so tile[14]
                        // becomes 15, the gap becomes 14, and selector becomes 15, the moved
                        // tile's new slot.
                        int i = tile.ToList().IndexOf(selector);
                        tile[i] = empty;
                        empty = selector;
                        selector = tile[i];
                        // Stores the opposite direction, since (j + 2) % 4 maps left to right and
                        // up to down; the next draw refuses it.
                        prevJ = (j + 2) % 4;
                    }

                    currentGameState = GameState.InGame;
                    activePuzzleTime = 0;
                    break;
                #endregion

                #region InGame
                // Start pauses. Holding the left shoulder previews the solved picture; otherwise a
                // direction chooses which neighbour of the gap is selected and A starts sliding
                // it.
                case GameState.InGame:

                    #region Start InGamePauseMenu
                    if (IsButtonDownOnce(Buttons.Start))
                    {
                        if (IsPreviewing)
                        {
                            IsPreviewing = false;
                        }
                        previousGameState = GameState.InGame;
                        currentGameState = GameState.InGamePausemenu;
                        break;
                    }
                    #endregion
                    GamePadState gamePadState = GamePad.GetState(player);
                    if (gamePadState.IsButtonDown(Buttons.LeftShoulder))
                    {
                        IsPreviewing = true;
                    }
                    else
                    {
                        IsPreviewing = false;
                    }

                    if (!IsPreviewing)
                    {
                        // Example: with the gap in slot 5, left selects 4, up 1, right 6 and down
                        // 9; a blocked direction leaves the selection unchanged.
                        possibleMoves = new List<bool>() { !(empty % 4 == 0), (empty - 4 >= 0), !(empty % 4 == 3), (empty + 4 <= 15) };
                        if ((IsButtonDownOnce(Buttons.DPadLeft) || IsButtonDownOnce(Buttons.RightThumbstickLeft)) && possibleMoves[0])
                        {
                            selector = empty - 1;
                        }
                        else if ((IsButtonDownOnce(Buttons.RightTrigger) || IsButtonDownOnce(Buttons.DPadUp)) && possibleMoves[1])
                        {
                            selector = empty - 4;
                        }
                        else if ((IsButtonDownOnce(Buttons.DPadRight) || IsButtonDownOnce(Buttons.RightThumbstickRight)) && possibleMoves[2])
                        {
                            selector = empty + 1;
                        }
                        else if ((IsButtonDownOnce(Buttons.LeftTrigger) || IsButtonDownOnce(Buttons.DPadDown)) && possibleMoves[3])
                        {
                            selector = empty + 4;
                        }

                        if (IsButtonDownOnce(Buttons.A))
                        {
                            // One of move0, move1 or move2 is played as a 3D cue at the board
                            // centre.
                            soundBank.PlayCue("move" + random.Next(3), audioListener, audioEmitter);
                            currentGameState = GameState.TileTranslating;
                        }
                    }
                    break;
                #endregion

                #region TileTranslating
                // Each update moves the selected tile a tenth of the way from its slot toward the
                // gap; adjacent slots are 2 apart, so each step is 0.2 units and the slide ends
                // once the offset reaches length 2, after about ten updates.
                case GameState.TileTranslating:
                    if (tileTranslation.Length() < 2)
                    {
                        tileTranslation = Vector3.Add(tileTranslation, Vector3.Divide((Vector3.Subtract(tileStandardPositions[empty], tileStandardPositions[selector])), 10));
                    }
                    else
                    {
                        tileTranslation = Vector3.Zero;

                        // The slide is committed with the same swap as the scramble: the tile
                        // takes the gap's slot, the gap takes its old slot, and selector follows
                        // the tile, so A again would slide it back.
                        int i = tile.ToList().IndexOf(selector);
                        tile[i] = empty;
                        empty = selector;
                        selector = tile[i];

                        bool solved = true;

                        // The first tile out of its home slot returns to play; if none is, the
                        // finished cue plays.
                        for (int n = 0; n < 15; n++)
                        {
                            if (tile[n] != n)
                            {
                                solved = false;
                                currentGameState = GameState.InGame;
                                break;
                            }
                        }
                        if (solved)
                        {
                            soundBank.PlayCue("finished");
                            currentGameState = GameState.Finished;
                        }
                    }
                    break;
                #endregion

                #region Finished
                // Start opens the pause menu over the solved board and A flies back to the main
                // menu; in a Live trial either also opens the Marketplace.
                case GameState.Finished:
                    if (IsButtonDownOnce(Buttons.Start))
                    {
                        if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive)
                        {
                            Guide.ShowMarketplace(player);
                        }
                        previousGameState = GameState.Finished;
                        currentGameState = GameState.InGamePausemenu;
                    }
                    else if (IsButtonDownOnce(Buttons.A))
                    {
                        if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive)
                        {
                            Guide.ShowMarketplace(player);
                        }
                        soundBank.PlayCue("forward");
                        QuitGame();
                    }
                    else
                    {
                        UpdateIsTrial();
                    }
                    break;
                #endregion

                #region InGamePauseMenu
                // Moves the highlight; B or Resume returns to the state saved in
                // previousGameState, Restart scrambles the board again without a camera flight,
                // Quit flies back to the menu.
                case GameState.InGamePausemenu:

                    //New item
                    if (IsButtonDownOnce(Buttons.LeftTrigger) || IsButtonDownOnce(Buttons.DPadDown))
                    {
                        soundBank.PlayCue("menu");
                        InGamePauseMenu.NextItem();
                    }
                    else if (IsButtonDownOnce(Buttons.RightTrigger) || IsButtonDownOnce(Buttons.DPadUp))
                    {
                        soundBank.PlayCue("menu");
                        InGamePauseMenu.PreviousItem();
                    }

                    //Return to InGame
                    if (IsButtonDownOnce(Buttons.B))
                    {
                        soundBank.PlayCue("back");
                        currentGameState = previousGameState;
                    }
                    //Select item
                    else if (IsButtonDownOnce(Buttons.A))
                    {
                        switch (InGamePauseMenu.currentActiveItem)
                        {
                            case 0:
                                soundBank.PlayCue("forward");
                                currentGameState = previousGameState;
                                break;

                            case 1:
                                soundBank.PlayCue("forward");
                                // The highlight is set back to the first item so the next pause
                                // opens on Resume.
                                InGamePauseMenu.FirstItem();
                                currentGameState = GameState.NewGame;
                                break;

                            case 2:
                                soundBank.PlayCue("back");
                                InGamePauseMenu.FirstItem();
                                QuitGame();
                                break;
                        }
                    }
                    else
                    {
                        UpdateIsTrial();
                    }

                    break;
                #endregion

                #region PaintStudio
                // Start opens the paint studio's pause menu; every other frame's input goes to the
                // paint studio itself.
                case GameState.PaintStudio:
                    if (IsButtonDownOnce(Buttons.Start))
                    {
                        currentGameState = GameState.PaintStudio_pausemenu;
                    }
                    else
                    {
                        paintStudio.Update();
                    }
                    break;
                #endregion

                #region PaintStudio_pausemenu
                // Items are acted on at the release of A: 0 resume, 1 clear the painting, 2 save,
                // 3 load, 4 leave for the main menu.
                case GameState.PaintStudio_pausemenu:

                    //New item
                    if (IsButtonDownOnce(Buttons.LeftTrigger) || IsButtonDownOnce(Buttons.DPadDown))
                    {
                        soundBank.PlayCue("menu");
                        paintStudio.pauseMenu.NextItem();
                    }
                    else if (IsButtonDownOnce(Buttons.RightTrigger) || IsButtonDownOnce(Buttons.DPadUp))
                    {
                        soundBank.PlayCue("menu");
                        paintStudio.pauseMenu.PreviousItem();
                    }

                    //Return to PaintStudio
                    if (IsButtonDownOnce(Buttons.B))
                    {
                        soundBank.PlayCue("back");
                        currentGameState = GameState.PaintStudio;
                    }
                    //Select item
                    else if (GamePad.GetState(player).IsButtonUp(Buttons.A) && previousGamePadState.IsButtonDown(Buttons.A))
                    {
                        switch (paintStudio.pauseMenu.currentActiveItem)
                        {
                            case 0:
                                soundBank.PlayCue("forward");
                                currentGameState = GameState.PaintStudio;
                                break;

                            case 1:
                                soundBank.PlayCue("forward");
                                paintStudio.ClearPainting();

                                activePuzzle = 0;
                                currentGameState = GameState.PaintStudio;
                                break;

                            case 2:
                                soundBank.PlayCue("forward");
                                // The painting is copied into a temporary 512 by 512 texture and
                                // cut into pieces with the same CreatePuzzle used for play.
                                Texture2D tex = new Texture2D(graphics.GraphicsDevice, 512, 512);
                                tex.SetData(paintStudio.GetPainting());

                                List<Texture2D> pieces = Puzzle.CreatePuzzle(tex, graphics.GraphicsDevice).ToList();

                                bool equalPieces = false;
                                // Each piece's pixels are read into 128 by 128 buffers, a quarter
                                // of 512 per side. The last piece in the list is left out of both
                                // loops.
                                Color[] colorData1 = new Color[128 * 128], colorData2 = new Color[128 * 128];
                                for (int i = 0; i < pieces.Count - 1; i++)
                                {
                                    pieces[i].GetData(colorData1);
                                    for (int m = 0; m < pieces.Count - 1; m++)
                                    {
                                        // A piece is not compared with itself: when m equals i it
                                        // is advanced by one, and the pass stops if that reaches
                                        // the last piece.
                                        if (i == m)
                                        {
                                            m++;
                                        }
                                        if (m == pieces.Count - 1)
                                        {
                                            break;
                                        }
                                        pieces[m].GetData(colorData2);
                                        equalPieces = true;
                                        // Two pieces are equal only if all 16384 pixels match; the
                                        // first match found ends every loop.
                                        for (int k = 0; k < 128 * 128; k++)
                                        {
                                            if (colorData1[k] != colorData2[k])
                                            {
                                                equalPieces = false;
                                                break;
                                            }
                                        }
                                        if (equalPieces)
                                        {
                                            break;
                                        }
                                    }
                                    if (equalPieces)
                                    {
                                        break;
                                    }
                                }

                                // The painting and its pieces were made only for this comparison.
                                tex.Dispose();
                                foreach (Texture2D piece in pieces)
                                {
                                    piece.Dispose();
                                }

                                // With no matching pieces the Guide keyboard asks for a name,
                                // offering "Puzzle " plus the current puzzle count, such as
                                // "Puzzle 25"; matching pieces bring up dialog 1 instead.
                                if (!equalPieces)
                                {
                                    Guide.BeginShowKeyboardInput(player, "Name Puzzle", "Name your puzzle.", "Puzzle " + puzzle.Count.ToString(), new AsyncCallback(textInput.SetText), null);
                                    currentGameState = GameState.PaintStudio_savepuzzle;
                                }
                                else
                                {
                                    currentDialogBox = 1;
                                    currentGameState = GameState.DialogBox;
                                }


                                break;

                            case 3:
                                soundBank.PlayCue("forward");
                                currentGameState = GameState.PaintStudio_loadpuzzle;
                                break;

                            // Leaving resets the paint studio to its defaults.
                            case 4:
                                soundBank.PlayCue("back");
                                paintStudio.DefaultSettings();

                                currentGameState = GameState.MainMenu;
                                activePuzzle = 0;
                                break;
                        }
                    }

                    break;
                #endregion

                #region PaintStudio_savepuzzle
                // Reads the name from the keyboard callback: on an error the pause menu returns;
                // otherwise the painting becomes a new puzzle appended to the list and the main
                // menu opens.
                case GameState.PaintStudio_savepuzzle:

                    if (textInput.error)
                    {
                        textInput.Reset();

                        currentGameState = GameState.PaintStudio_pausemenu;
                    }
                    else
                    {
                        Texture2D tex = new Texture2D(graphics.GraphicsDevice, 512, 512);
                        tex.SetData(paintStudio.GetPainting());

                        string newPuzzleName;
                        // Names longer than 30 characters are cut to their first 30.
                        if (textInput.GetText().Length > 30)
                        {
                            newPuzzleName = textInput.GetText().Substring(0, 30);
                        }
                        else
                        {
                            newPuzzleName = textInput.GetText();
                        }

                        Puzzle p = new Puzzle(tex, newPuzzleName, true, true, graphics.GraphicsDevice);
                        puzzle.Add(p);
                        currentGameState = GameState.MainMenu;

                        activePuzzle = 0;
                        paintStudio.DefaultSettings();

                        // Resets the text input so the next save starts fresh.
                        textInput.Reset();
                    }
                    break;
                #endregion

                #region PaintStudio_loadpuzzle
                // Browses only puzzles that are editable: after the usual wraparound, steps
                // continue in the same direction past any that are not.
                case GameState.PaintStudio_loadpuzzle:

                    if (IsButtonDownOnce(Buttons.DPadRight) || IsButtonDownOnce(Buttons.RightThumbstickRight))
                    {
                        soundBank.PlayCue("menu");
                        activePuzzle++;

                        if (activePuzzle == puzzle.Count)
                        {
                            activePuzzle = 0;
                        }

                        // While the step lands on a puzzle that is not editable, steps go on,
                        // wrapping at the end. Index 0 is editable, so the stepping always ends.
                        while (!puzzle[activePuzzle].IsEditable)
                        {
                            activePuzzle = (activePuzzle + 1) % puzzle.Count;
                        }
                    }
                    else if (IsButtonDownOnce(Buttons.DPadLeft) || IsButtonDownOnce(Buttons.RightThumbstickLeft))
                    {
                        soundBank.PlayCue("menu");
                        activePuzzle--;

                        if (activePuzzle == -1)
                        {
                            activePuzzle = puzzle.Count - 1;
                        }

                        while (!puzzle[activePuzzle].IsEditable)
                        {
                            // Adding Count - 1 and taking the remainder steps back one without
                            // going negative: from 0 with 24 puzzles it gives 23.
                            activePuzzle = (activePuzzle + puzzle.Count - 1) % puzzle.Count;
                        }
                    }

                    if (activePuzzle == puzzle.Count)
                    {
                        activePuzzle = 0;
                    }
                    else if (activePuzzle == -1)
                    {
                        activePuzzle = puzzle.Count - 1;
                    }

                    // B returns to the paint studio's pause menu and resets the selection to 0.
                    if (IsButtonDownOnce(Buttons.B))
                    {
                        soundBank.PlayCue("back");
                        currentGameState = GameState.PaintStudio_pausemenu;
                        activePuzzle = 0;
                    }
                    else if (GamePad.GetState(player).IsButtonUp(Buttons.A) && previousGamePadState.IsButtonDown(Buttons.A))
                    {
                        // On release of A the selected puzzle's preview pixels replace the
                        // painting; the buffer is sized for a 512 by 512 miniMap.
                        soundBank.PlayCue("forward");
                        paintStudio.DefaultSettings();
                        Color[] colors = new Color[512 * 512];
                        puzzle[activePuzzle].miniMap.GetData(colors);
                        paintStudio.SetPainting(colors);

                        currentGameState = GameState.PaintStudio;
                    }
                    break;
                #endregion

                #region DialogBox
                // A continues: for dialog 1 it asks for a name and saves the painting anyway, for
                // dialog 2 on Live it opens the Marketplace and returns to the menu, otherwise it
                // goes to the dialog's stored state. B always goes to the stored state.
                case GameState.DialogBox:

                    if (IsButtonDownOnce(Buttons.A))
                    {
                        if (currentDialogBox == 1)
                        {
                            Guide.BeginShowKeyboardInput(player, "Name Puzzle", "Name your puzzle.", "Puzzle " + puzzle.Count.ToString(), new AsyncCallback(textInput.SetText), null);
                            currentGameState = GameState.PaintStudio_savepuzzle;
                        }
                        else
                            if (currentDialogBox == 2 && signedInGamer != null && signedInGamer.IsSignedInToLive)
                            {
                                Guide.ShowMarketplace(player);
                                currentGameState = GameState.MainMenu;
                            }
                            else
                            {
                                currentGameState = (GameState)dialogBox[currentDialogBox].targetGameState;
                            }
                    }
                    else if (IsButtonDownOnce(Buttons.B))
                    {
                        currentGameState = (GameState)dialogBox[currentDialogBox].targetGameState;
                    }

                    break;
                #endregion
            }
            UpdateVariables(gameTime);
        }

        /// <summary>
        /// Called from screens with no X action of their own, so X opens the Marketplace only in a
        /// Live trial.
        /// </summary>
        private void UpdateIsTrial()
        {
            if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive && IsButtonDownOnce(Buttons.X))
            {
                Guide.ShowMarketplace(player);
            }
        }

        /// <summary>
        /// Puts the board back in solved order, selects puzzle 0 and starts the 50-step camera
        /// flight from the in-game station to the frozen menu position.
        /// </summary>
        private void QuitGame()
        {
            ResetPuzzle();
            activePuzzle = 0;
            translationDirection = 1;
            translatingViewCamPos = inGameCamPos;
            translatingViewCamVelocity = (mainMenuCamPos - translatingViewCamPos) / 50;
            currentGameState = GameState.ViewMatrixTranslation;
            cameraState = true;
        }

        /// <summary>
        /// Closing step of every Update, including the inactive-window path.
        /// </summary>
        private void UpdateVariables(GameTime gameTime)
        {
            if (mainMenuCamMovement)
            {
                // Elapsed milliseconds become seconds. The menu camera orbits the Y axis at a
                // third of a radian per second, so one circle takes 6π, about 18.8 seconds, while
                // its distance swings between 7 and 11.
                mainMenuCamRotationTime += (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
                mainMenuCamPos = Vector3.Transform(new Vector3(0, 4, 9 - 2 * (float)Math.Cos(mainMenuCamRotationTime / 3)), Matrix.CreateRotationY(mainMenuCamRotationTime / 3));
            }

            totalGameTime = (float)gameTime.TotalGameTime.TotalMilliseconds / 1000;
            // Must stay after all input handling: it becomes the baseline IsButtonDownOnce
            // compares against in the next Update.
            previousGamePadState = GamePad.GetState(player);
            audioEngine.Update();

            // Lets the registered components, including gamer services, update.
            base.Update(gameTime);
        }

        /// <summary>
        /// Restores the solved arrangement with the gap bottom-right and the selector beside it.
        /// </summary>
        private void ResetPuzzle()
        {
            for (int i = 0; i < tile.Length; i++)
            {
                tile[i] = i;
            }
            selector = 14;
            empty = 15;
        }

        /// <summary>
        /// Plays the next position in the shuffled order, wrapping at 8, and marks the start as
        /// pending.
        /// </summary>
        private void StartMusic()
        {
            trackIndex++;
            trackIndex %= trackRandomIndex.Count;
            MediaPlayer.Play(track[trackRandomIndex[trackIndex]]);
            MusicStartIsRequested = true;
        }

        /// <summary>
        /// True only on the first update where the button is down after being up, so holding a
        /// button counts once.
        /// </summary>
        private bool IsButtonDownOnce(Buttons b)
        {
            return GamePad.GetState(player).IsButtonDown(b) && previousGamePadState.IsButtonUp(b);
        }

        /// <summary>
        /// Draws the current state on top of the 3D scene inside one sprite batch, then adds the
        /// shared overlays: trial notice, greeting, and the puzzle clock.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            this.GraphicsDevice.Clear(Color.White);
            Viewport screen = graphics.GraphicsDevice.Viewport;

            // Every sprite is drawn at depth 0, where MonoGame's back-to-front sort does not keep
            // the order of submission that the shadows, frames and panels rely on: Deferred does.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

            // While the Guide is open, only the scene is drawn beneath it.
            if (Guide.IsVisible && currentGameState != GameState.StartUp)
            {
                DrawScene(cameraState);
                spriteBatch.End();
                base.Draw(gameTime);
                return;
            }

            switch (currentGameState)
            {
                #region StartUp
                // For the first three seconds the logo grows toward full size; then music starts,
                // if the game controls the player, and the activation screen begins.
                case GameState.StartUp:
                    float showStartupLogoTime = 3;
                    if (totalGameTime < showStartupLogoTime)
                    {
                        // The scale is 1 - e^(-3t), so the logo is at 0.95 of full size after one
                        // second.
                        spriteBatch.Draw(startupLogoTexture, new Vector2(screen.Width / 2, screen.Height / 2), null, Color.White, 0, new Vector2(startupLogoTexture.Width, startupLogoTexture.Height) / 2, (1 - (float)Math.Exp(-totalGameTime * 3)), SpriteEffects.None, 0);
                    }
                    else
                    {
                        if (MediaPlayer.GameHasControl)
                        {
                            BackgroundMusicIsPlaying = true;
                            StartMusic();
                        }
                        mainMenuCamMovement = true;
                        currentGameState = GameState.ActivationScreen;
                    }
                    break;
                #endregion

                #region ActivationScreen
                case GameState.ActivationScreen:
                    DrawScene(cameraState);
                    DrawEffectFont("Press start to play", 3 * screen.Height / 4, 1, 30);
                    break;
                #endregion

                #region LoadingGamer
                case GameState.LoadingGamer:
                    DrawScene(cameraState);
                    DrawEffectFont("Loading GamerProfile", screen.Height / 2, 1, 30);
                    break;
                #endregion

                #region MainMenu
                case GameState.MainMenu:
                    DrawScene(cameraState);

                    // At a 1080-line viewport this is 0.8, the same scale as the other menu text.
                    float scaleMenu = ProportionalSize(0.8f);
                    string[] menuStrings = {"New Game", 
                                                      "How to play", 
                                                      "Paint Studio",
                                                      "Credits",
                                                      "Exit Game"};


                    for (int i = 0; i < menuStrings.Length; i++)
                    {
                        if (i != currentMainMenuItem)
                        {
                            // Items stack downward from 8/15 of the height, 576 pixels at 1080,
                            // one scaled line height apart; the highlighted item uses the wave
                            // effect instead.
                            DrawFont(menuStrings[i], new Vector2(screen.Width / 2, 8 * screen.Height / 15 + font.MeasureString(menuStrings[i]).Y * i * scaleMenu), font.MeasureString(menuStrings[i]) / 2, scaleMenu);
                        }
                        else
                        {
                            DrawEffectFont(menuStrings[i], 8 * screen.Height / 15 + font.MeasureString(menuStrings[i]).Y * i * scaleMenu, scaleMenu, 10);
                        }
                    }

                    float spaceBeforeText = 40;
                    float scaleSelector = 1.3f;
                    // Two selector sprites flank the highlighted item 40 pixels beyond its scaled
                    // width, spinning in opposite directions at one radian per second, the second
                    // one mirrored.
                    spriteBatch.Draw(mainmenu_selectorTexture, new Vector2(screen.Width / 2, 8 * screen.Height / 15) + scaleMenu * new Vector2(0, font.MeasureString(menuStrings[currentMainMenuItem]).Y * currentMainMenuItem) - new Vector2(scaleMenu * font.MeasureString(menuStrings[currentMainMenuItem]).X / 2 + spaceBeforeText, 0), null, Color.White, totalGameTime, new Vector2(mainmenu_selectorTexture.Width / 2, mainmenu_selectorTexture.Height / 2), scaleSelector, SpriteEffects.None, 0);
                    spriteBatch.Draw(mainmenu_selectorTexture, new Vector2(screen.Width / 2, 8 * screen.Height / 15) + scaleMenu * new Vector2(0, font.MeasureString(menuStrings[currentMainMenuItem]).Y * currentMainMenuItem) + new Vector2(scaleMenu * font.MeasureString(menuStrings[currentMainMenuItem]).X / 2 + spaceBeforeText, 0), null, Color.White, -totalGameTime, new Vector2(mainmenu_selectorTexture.Width / 2, mainmenu_selectorTexture.Height / 2), scaleSelector, SpriteEffects.FlipHorizontally, 0);
                    
                    
                    if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive)
                    {
                        // The unlock hint sits 50 pixels below the last menu item's line.
                        float height = 8 * screen.Height / 15 + (font.MeasureString(menuStrings[menuStrings.Length - 1]).Y) * (menuStrings.Length - 1) * scaleMenu + 50f;
                        DrawControls(height, new string[] { "&", "Unlock full game" });
                    }
                    break;
                #endregion

                #region HowToPlay
                case GameState.HowToPlay:
                    {
                        DrawScene(true);
                        // The 1x1 texture with origin at its centre is scaled to 90% of the width
                        // and 7/8 of the height, a 1728 by 945 panel at 1920x1080, in black at 75%
                        // opacity.
                        spriteBatch.Draw(blankTexture, new Vector2(screen.Width / 2, screen.Height / 2), null, new Color(Color.Black, 0.75f), 0, Vector2.One / 2f, new Vector2(9 * screen.Width / 10, 7 * screen.Height / 8), SpriteEffects.None, 0);
                        DrawEffectFont("How To Play", screen.Width / 20 + 50, 0.8f, 30);
                        // The help board's top-right corner is placed just left of the centre
                        // line, with the text starting at the centre line.
                        spriteBatch.Draw(help_boardTexture, new Vector2(screen.Width / 2 - 10, screen.Height / 5), null, Color.White, 0, new Vector2(help_boardTexture.Width, 0), 1, SpriteEffects.None, 0);
                        string text =
                    "The objective of the game is to sort\n every piece in order (according\n to the picture) in least time\n possible. You have one open slot\n to slide one of the, at most, four\n surrounding pieces to change the\n pieces positions.\n\n If you change your gamerpicture,\n go back to the Activationscreen\n to reload it.";

                        DrawFont(text, new Vector2(screen.Width / 2, screen.Height / 5), Vector2.Zero, ProportionalSize(0.55f));
                        float height = 6 * screen.Height / 8;
                        DrawControls(height, new string[] { "\"", "(Click) To start/stop music at any time (start and stop to change track).\nYou can of course listen to your own music through the Guide."});

                        if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive)
                        {
                            DrawControls( new string[] { "&", "Unlock full game", ")", "Back" });
                        }
                        else
                        {
                            DrawControls(new string[] {")", "Back"});
                        }
                        break;
                    }
                #endregion

                #region Credits
                case GameState.Credits:
                    {
                        DrawScene(true);
                        spriteBatch.Draw(blankTexture, new Vector2(screen.Width / 2, screen.Height / 2), null, new Color(Color.Black, 0.75f), 0, Vector2.One / 2f, new Vector2(9 * screen.Width / 10, 7 * screen.Height / 8), SpriteEffects.None, 0);
                        DrawEffectFont("Credits", screen.Width / 20 + 50, 0.8f, 30);
                        spriteBatch.Draw(startupLogoTexture, new Vector2(screen.Width / 2 - 30, screen.Height / 5), null, Color.White, 0, new Vector2(help_boardTexture.Width, 0), 1, SpriteEffects.None, 0);
                        string[] subtitles = { "Creator, Programming,\nAudio, Art:", 
                                                 "Art Support\n(Puzzles):", 
                                                 "Original Music by:"};
                        string[] names = { "Sam 'Mr Sample' \nExampleson", 
                                             "Robin Placeholder\nMy Sister :)",
                                             "Casey Demo"};

                        // Each subtitle and name pair starts below the scaled heights of all pairs
                        // before it.
                        for (int i = 0; i < subtitles.Length; i++)
                        {
                            float currentHeight = 0;
                            for (int j = 0; j < i; j++)
                            {
                                currentHeight += font.MeasureString(subtitles[j]).Y * ProportionalSize(0.55f);
                                currentHeight += font.MeasureString(names[j]).Y * ProportionalSize(0.8f);

                            }
                            DrawFont(subtitles[i], new Vector2(screen.Width / 2, screen.Height / 5 + currentHeight), Vector2.Zero, ProportionalSize(0.55f));
                            DrawFont(names[i], new Vector2(screen.Width / 2 + 30, screen.Height / 5 + currentHeight + font.MeasureString(subtitles[i]).Y * ProportionalSize(0.55f)), Vector2.Zero, ProportionalSize(0.8f));
                        }

                        if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive)
                        {
                            DrawControls(new string[] { "&", "Unlock full game", ")", "Back" });
                        }
                        else
                        {
                            DrawControls(new string[] { ")", "Back" });
                        }
                        break;
                    }
                #endregion

                #region SubMenu_newgame
                // Shows the friend picker or the selected puzzle with the controls that apply; the
                // trial rule for which puzzle may start matches the one in Update.
                case GameState.SubMenu_newgame:

                    DrawScene(cameraState);
                    DrawEffectFont("Choose Puzzle", (screen.Height / 4), 1, 30);
                    int puzzleWidth = 300;
                    int puzzleHeight = 260;

                    if (isSelectingFriendGamerpicture)
                    {
                        // A dark box behind the friend's gamertag, sized by scaling the 1x1
                        // texture.
                        spriteBatch.Draw(blankTexture, new Vector2(screen.Width / 2, screen.Height / 2), null, new Color(Color.Black, 0.75f), 0, Vector2.One / 2, new Vector2(screen.Width / 2.75f, screen.Height / 3), SpriteEffects.None, 0);

                        DrawEffectFont(friendCollection[selectedFriend].Gamertag, screen.Height / 2, 0.7f, 30);
                        if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive)
                        {
                            DrawControls(new string[] { " ", "Select Friend", "'", "Unlock full game", ")", "Back" });
                        }
                        else
                        {
                            DrawControls(new string[] { " ", "Select Friend", "'", "Import Gamerpicture", ")", "Back" });
                        }
                    }
                    else
                    {

                        // A 300 by 260 black frame; the picture inside is 256 by 256 after the
                        // reductions, centred in the frame.
                        spriteBatch.Draw(blankTexture, new Rectangle(screen.Width / 2 - puzzleWidth / 2, screen.Height / 2 - puzzleHeight / 2, puzzleWidth, puzzleHeight), Color.Black);
                        puzzleWidth -= 44;
                        puzzleHeight -= 4;

                        spriteBatch.Draw(puzzle[activePuzzle].miniMap, new Rectangle(screen.Width / 2 - puzzleWidth / 2, screen.Height / 2 - puzzleHeight / 2, puzzleWidth, puzzleHeight), Color.White);

                        // The same trial condition as Update's start rule, inverted: every puzzle
                        // that cannot start is dimmed and labelled.
                        if (Guide.IsTrialMode && ((signedInGamer != null && activePuzzle != 2 || signedInGamer == null && activePuzzle != 1)))
                        {
                            spriteBatch.Draw(blankTexture, new Rectangle(screen.Width / 2 - puzzleWidth / 2, screen.Height / 2 - puzzleHeight / 2, puzzleWidth, puzzleHeight), new Color(Color.Black, 0.75f));
                            DrawEffectFont("Unavailable in Trial", 8 * screen.Height / 11, 0.75f, 30);
                        }
                        else
                        {
                            DrawEffectFont(puzzle[activePuzzle].title, 8 * screen.Height / 11, 0.75f, 30);
                        }

                        if (signedInGamer != null && signedInGamer.IsSignedInToLive)
                        {
                            // At a 1080-line viewport the friend-import hint sits at 848 pixels.
                            float height = 11 * screen.Height / 14;
                            DrawControls(height, new string[] { "(", "Import Friend Gamerpicture" });
                        }
                        // The delete control appears only for deletable puzzles, and the start
                        // control only where Update's trial rule lets A start.
                        if (puzzle[activePuzzle].IsDeletable)
                        {
                            DrawControls(new string[] {" ", "Change Puzzle",
                                                               "'", "Start Puzzle",
                                                               ")", "Back",
                                                               "&", "Delete"});
                        }
                        else if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive)
                        {
                            if (activePuzzle != 2)
                            {
                                DrawControls(new string[] {" ", "Change Puzzle",
                                                               "'", "Unlock full game",
                                                               ")", "Back"});
                            }
                            else
                            {
                                DrawControls(new string[] {" ", "Change Puzzle",
                                                               "'", "Start Puzzle",
                                                               ")", "Back"});
                            }
                        }
                        else if (Guide.IsTrialMode && signedInGamer == null)
                        {
                            if (activePuzzle != 1)
                            {
                                DrawControls(new string[] {" ", "Change Puzzle",
                                                               ")", "Back"});
                            }
                            else
                            {
                                DrawControls(new string[] {" ", "Change Puzzle",
                                                               "'", "Start Puzzle",
                                                               ")", "Back"});
                            }
                        }
                        else
                        {
                            DrawControls(new string[] {" ", "Change Puzzle",
                                                               "'", "Start Puzzle",
                                                               ")", "Back"});
                        }
                    }
                    // The arrows sit 60 pixels outside the picture; in the friend picker
                    // puzzleWidth is still 300, so they sit farther out.
                    spriteBatch.Draw(arrowTexture, new Vector2(screen.Width / 2 + (puzzleWidth / 2 + 60), screen.Height / 2), null, Color.White, 0, new Vector2(arrowTexture.Width / 2, arrowTexture.Height / 2), 1, SpriteEffects.None, 0);
                    spriteBatch.Draw(arrowTexture, new Vector2(screen.Width / 2 - (puzzleWidth / 2 + 60), screen.Height / 2), null, Color.White, 0, new Vector2(arrowTexture.Width / 2, arrowTexture.Height / 2), 1, SpriteEffects.FlipHorizontally, 0);

                    break;
                #endregion

                #region ViewMatrixTranslation
                // Only the scene is drawn; DrawScene moves the camera and ends the flight.
                case GameState.ViewMatrixTranslation:
                    DrawScene(cameraState);
                    break;
                #endregion

                #region NewGame
                case GameState.NewGame:
                    DrawScene(cameraState);
                    break;
                #endregion

                #region InGame
                case GameState.InGame:
                    DrawScene(cameraState);
                    break;
                #endregion

                #region TileTranslating
                case GameState.TileTranslating:
                    DrawScene(cameraState);
                    break;
                #endregion

                #region Finished
                case GameState.Finished:
                    DrawScene(cameraState);

                    if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive)
                    {
                        DrawControls(new string[] { "&", "Unlock full game", "'", "Continue"});
                    }
                    else
                    {
                        DrawControls(new string[] { "'", "Continue" });
                    }
                    break;
                #endregion

                #region InGamePausemenu
                case GameState.InGamePausemenu:

                    DrawScene(cameraState);
                    InGamePauseMenu.Draw(spriteBatch, font, totalGameTime);

                    if (Guide.IsTrialMode && signedInGamer != null && signedInGamer.IsSignedInToLive)
                    {
                        DrawControls(new string[] { "&", "Unlock full game" });
                    }

                    break;
                #endregion

                #region PaintStudio
                case GameState.PaintStudio:
                    DrawScene(cameraState);
                    DrawFont("Paint Studio", new Vector2(screen.Width / 2, screen.Height / 2f - 290f), font.MeasureString("Paint Studio") / 2f, 1f);

                    paintStudio.Draw(spriteBatch, font, totalGameTime);
                    float controlsHeight = 14 * screen.Height / 15;
                    DrawControls(controlsHeight, new string[] { " ", "Move Cursor",
                                                             "'", "Paint",
                                                             "(", "Show Help" });

                    break;
                #endregion

                #region PaintStudio_pausemenu
                case GameState.PaintStudio_pausemenu:
                    DrawScene(cameraState);

                    paintStudio.pauseMenu.Draw(spriteBatch, font, totalGameTime);
                    break;
                #endregion

                #region PaintStudio_loadpuzzle
                case GameState.PaintStudio_loadpuzzle:
                    DrawScene(cameraState);

                    string loadText = "Load Puzzle";
                    char[] chars = loadText.ToCharArray();
                    for (int i = 0; i < chars.Length; i++)
                    {
                        float speed = 30;
                        float lift = 0;
                        Color c = Color.LightGray;
                        // Letters are lit from the left as (t * 30) % (length + 10) sweeps past
                        // them; the extra 10 holds the fully lit word before the sweep restarts.
                        if (i < (totalGameTime * speed) % (chars.Length + 10))
                        {
                            lift = -3;
                            c = Color.White;
                        }
                        DrawFont(chars[i].ToString(), new Vector2(screen.Width / 2, screen.Height / 4) - font.MeasureString(loadText) / 2 + new Vector2(font.MeasureString(loadText.Substring(0, i)).X + lift, 0), Vector2.Zero, 1);
                    }

                    puzzleWidth = 300;
                    puzzleHeight = 260;

                    // Same 300 by 260 frame with a 256 by 256 picture as the choose-puzzle screen.
                    spriteBatch.Draw(blankTexture, new Rectangle(screen.Width / 2 - puzzleWidth / 2, screen.Height / 2 - puzzleHeight / 2, puzzleWidth, puzzleHeight), Color.Black);
                    puzzleWidth -= 44;
                    puzzleHeight -= 4;
                    
                    spriteBatch.Draw(puzzle[activePuzzle].miniMap, new Rectangle(screen.Width / 2 - puzzleWidth / 2, screen.Height / 2 - puzzleHeight / 2, puzzleWidth, puzzleHeight), Color.White);

                    spriteBatch.Draw(arrowTexture, new Vector2(screen.Width / 2 + (puzzleWidth / 2 + 60), screen.Height / 2), null, Color.White, 0, new Vector2(arrowTexture.Width / 2, arrowTexture.Height / 2), 1, SpriteEffects.None, 0);
                    spriteBatch.Draw(arrowTexture, new Vector2(screen.Width / 2 - (puzzleWidth / 2 + 60), screen.Height / 2), null, Color.White, 0, new Vector2(arrowTexture.Width / 2, arrowTexture.Height / 2), 1, SpriteEffects.FlipHorizontally, 0);

                    string text2 = puzzle[activePuzzle].title;
                    chars = text2.ToCharArray();
                    float scale = 0.75f;
                    for (int i = 0; i < chars.Length; i++)
                    {
                        float speed = 30;
                        float lift = 0;
                        Color c = Color.LightGray;
                        if (i < (totalGameTime * speed) % (chars.Length + 10))
                        {
                            lift = -3;
                        }

                        // Each character is placed by measuring the title up to it, scaled by
                        // 0.75, so the centred title keeps normal spacing.
                        DrawFont(chars[i].ToString(), new Vector2(screen.Width / 2, 8 * screen.Height / 11) - scale * font.MeasureString(text2) / 2 + scale * new Vector2(font.MeasureString(text2.Substring(0, i)).X + lift, 0), Vector2.Zero, scale);
                    }

                    DrawControls(new string[] { " ", "Change Puzzle",
                                                               "'", "Load Puzzle",
                                                               ")", "Back" });

                    break;
                #endregion

                #region PaintStudio_savepuzzle
                case GameState.PaintStudio_savepuzzle:
                    DrawScene(cameraState);   
                    break;
                #endregion

                #region DialogBox
                // Draws the current dialog's box, header and message, then its button line, which
                // is right-aligned against the box's lower-right corner.
                case GameState.DialogBox:
                    DrawScene(cameraState);

                    string header = dialogBox[currentDialogBox].header;
                    string message = dialogBox[currentDialogBox].message;

                    // The box spans the middle third vertically and three fifths of the width,
                    // 1152 by 360 pixels from (384, 360) at 1920x1080.
                    spriteBatch.Draw(blankTexture, new Rectangle(screen.Width / 5, screen.Height / 3, 3 * screen.Width / 5, screen.Height / 3), new Color(Color.Black, ProportionalSize(0.5f)));
                    DrawFont(header, new Vector2(screen.Width / 5 + 15, screen.Height / 3 - font.MeasureString(header).Y * 0.6f), Vector2.Zero, ProportionalSize(0.6f));
                    DrawFont(message, new Vector2(screen.Width / 5 + 10, screen.Height / 3 + 10), Vector2.Zero, ProportionalSize(0.6f));
                    if (currentDialogBox == 0)
                    {
                        string pressText = "Press       to continue";
                        // The line is shifted left and up by its own scaled size so it ends at the
                        // corner; the spaces in it leave room for button glyphs.
                        DrawFont(pressText, new Vector2(screen.Width * 4 / 5 - 15, screen.Height * 2 / 3) - font.MeasureString(pressText) * ProportionalSize(0.6f), Vector2.Zero, ProportionalSize(0.6f));
                        // The glyph is placed by measuring the text before its gap and raised 30
                        // pixels to sit on the text line.
                        spriteBatch.DrawString(controllerFont, "'", new Vector2(screen.Width * 4 / 5 - 15 + font.MeasureString("Press ").X * ProportionalSize(0.6f), screen.Height * 2 / 3 - 30) - font.MeasureString(pressText) * ProportionalSize(0.6f), Color.White, 0, Vector2.Zero, ProportionalSize(0.6f), SpriteEffects.None, 0);
                    }
                    else if (currentDialogBox == 1)
                    {
                        string pressText = "Press       to continue, or        to go back.";

                        DrawFont(pressText, new Vector2(screen.Width * 4 / 5 - 15, screen.Height * 2 / 3) - font.MeasureString(pressText) * ProportionalSize(0.6f), Vector2.Zero, ProportionalSize(0.6f));
                        spriteBatch.DrawString(controllerFont, "'", new Vector2(screen.Width * 4 / 5 - 15 + font.MeasureString("Press ").X * ProportionalSize(0.6f), screen.Height * 2 / 3 - 30) - font.MeasureString(pressText) * ProportionalSize(0.6f), Color.White, 0, Vector2.Zero, ProportionalSize(0.6f), SpriteEffects.None, 0);
                        spriteBatch.DrawString(controllerFont, ")", new Vector2(screen.Width * 4 / 5 - 15 + font.MeasureString("Press       to continue, or ").X * ProportionalSize(0.6f), screen.Height * 2 / 3 - 30) - font.MeasureString(pressText) * ProportionalSize(0.6f), Color.White, 0, Vector2.Zero, ProportionalSize(0.6f), SpriteEffects.None, 0);
                    }
                    else if (currentDialogBox == 2)
                    {
                        float textScale = ProportionalSize(0.48f);
                        string pressText;

                        if (signedInGamer != null && signedInGamer.IsSignedInToLive)
                        {
                            pressText = "Press       to open Marketplace, or        to continue trial.";
                        }
                        else
                        {
                            pressText = "Press       or        to continue trial.";
                        }

                        DrawFont(pressText, new Vector2(screen.Width * 4 / 5 - 15, screen.Height * 2 / 3) - font.MeasureString(pressText) * textScale, Vector2.Zero, textScale);
                        spriteBatch.DrawString(controllerFont, "'", new Vector2(screen.Width * 4 / 5 - 15 + font.MeasureString("Press ").X * textScale, screen.Height * 2 / 3 - 30) - font.MeasureString(pressText) * textScale, Color.White, 0, Vector2.Zero, textScale, SpriteEffects.None, 0);
                        if (signedInGamer != null && signedInGamer.IsSignedInToLive)
                        {
                            spriteBatch.DrawString(controllerFont, ")", new Vector2(screen.Width * 4 / 5 - 15 + font.MeasureString("Press       to open Marketplace, or ").X * textScale, screen.Height * 2 / 3 - 30) - font.MeasureString(pressText) * textScale, Color.White, 0, Vector2.Zero, textScale, SpriteEffects.None, 0);
                        }
                        else
                        {
                            spriteBatch.DrawString(controllerFont, ")", new Vector2(screen.Width * 4 / 5 - 15 + font.MeasureString("Press       or ").X * textScale, screen.Height * 2 / 3 - 30) - font.MeasureString(pressText) * textScale, Color.White, 0, Vector2.Zero, textScale, SpriteEffects.None, 0);
                        }
                    }
                    break;
                    #endregion
            }


            // The trial notice bobs between 1/6 of the height and 30 pixels below it, 180 to 210
            // at 1080 lines.
            if (Guide.IsTrialMode)
            {
                if (currentGameState == GameState.InGame || currentGameState == GameState.TileTranslating)
                {
                    string trialText = "In trial mode, the tiles positions are\n not as random as in full version.";
                    DrawFont(trialText, new Vector2(screen.Width / 2, screen.Height / 6 + 15 * (float)(Math.Sin(4 * totalGameTime) + 1)), font.MeasureString(trialText) / 2, 0.75f);
                }
            }

            // The greeting shows on the main menu whenever a gamer is signed in, with a longer
            // text in trial.
            if (signedInGamer != null && currentGameState == GameState.MainMenu)
            {
                // Index 1 is the gamer picture whenever a gamer who is not a guest is signed in,
                // since endGetProfile inserted it there.
                if (!signedInGamer.IsGuest)
                {
                    spriteBatch.Draw(puzzle[1].miniMap, new Rectangle(150, 150, 75, 75), Color.White);
                }

                string timeOfDay = "";

                // Hours 0 to 3 give night, 4 to 9 morning, 10 to 13 day, 14 to 17 afternoon and 18
                // to 23 evening; 15:30 gives "Good afternoon ".
                int timeNow = System.DateTime.Now.TimeOfDay.Hours;
                if (timeNow >= 0 && timeNow < 4)
                {
                    timeOfDay = "Good night ";
                }
                if (timeNow >= 4 && timeNow < 10)
                {
                    timeOfDay = "Good morning ";
                }
                if (timeNow >= 10 && timeNow < 14)
                {
                    timeOfDay = "Good day ";
                }
                if (timeNow >= 14 && timeNow < 18)
                {
                    timeOfDay = "Good afternoon ";
                }
                if (timeNow >= 18 && timeNow < 24)
                {
                    timeOfDay = "Good evening ";
                }

                if (Guide.IsTrialMode)
                {
                    DrawFont(timeOfDay + signedInGamer.Gamertag + "\nUnlock the full version \nto access the Paint Studio \nwith the ability to \npaint your own puzzles! \nEnjoy the trial!", new Vector2(250, 187), new Vector2(0, font.MeasureString(timeOfDay).Y / 2), ProportionalSize(0.5f));
                }
                else
                {
                    DrawFont(timeOfDay + signedInGamer.Gamertag, new Vector2(250, 187), new Vector2(0, font.MeasureString(timeOfDay + signedInGamer.Gamertag).Y / 2), 0.5f);
                }
            }

            // The clock shows during play, pause and the finished board, in trial only when
            // finished. It flashes while paused over an unsolved board and stands still while
            // paused or finished.
            if (currentGameState == GameState.InGame || currentGameState == GameState.TileTranslating || currentGameState == GameState.InGamePausemenu || currentGameState == GameState.Finished)
            {
                if (!Guide.IsTrialMode || currentGameState == GameState.Finished)
                {
                    Color c = Color.White;
                    if (currentGameState == GameState.InGamePausemenu && previousGameState != GameState.Finished)
                    {
                        // Grey level 0.6 plus 0.4 times a fast sine, swinging between 0.2 and 1.
                        c = new Color(new Vector3(0.6f + (float)Math.Sin(totalGameTime * 10) * 0.4f));
                    }

                    // Whole seconds as minutes and two-digit seconds: 65.4 seconds reads 1:05.
                    string text = (int)activePuzzleTime / 60 + ":" + (((int)activePuzzleTime % 60) < 10 ? "0" : "") + (int)activePuzzleTime % 60;
                    float scaleClock = currentGameState == GameState.Finished ? 1.5f : 1;
                    // The origin comes from "-:--", so the clock's anchor does not move as its
                    // digits change.
                    DrawFont(text, new Vector2(graphics.GraphicsDevice.Viewport.Width / 2, graphics.GraphicsDevice.Viewport.Height / 8), new Vector2((font.MeasureString("-:--").X / 2), (font.MeasureString("-:--").Y / (2 * scaleClock))), scaleClock, c);
                }
                if (currentGameState != GameState.InGamePausemenu && currentGameState != GameState.Finished)
                {
                    // Time advances per drawn frame by the frame's elapsed seconds.
                    activePuzzleTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
                }
            }
            spriteBatch.End();
            base.Draw(gameTime);
        }


        /// <summary>
        /// Scales a size by viewport height over 1080: 0.6 at 720 lines becomes 0.4.
        /// </summary>
        private float ProportionalSize(float size)
        {
            return graphics.GraphicsDevice.Viewport.Height / (float)ScreenHeight * size;
        }

        /// <summary>
        /// Places the controls row at 6/7 of the viewport height, 925 pixels at 1080.
        /// </summary>
        public void DrawControls(params string[] strings)
        {
            DrawControls(6 * graphics.GraphicsDevice.Viewport.Height / 7, strings);
        }

        /// <summary>
        /// Takes pairs of button glyph string and label; n pairs are spaced at (i + 1) / (n + 1) of
        /// the width, so three pairs at 1920 centre at 480, 960 and 1440. A trailing unpaired
        /// string is ignored.
        /// </summary>
        public void DrawControls(float y, params string[] strings)
        {
            int itemlength = strings.Length / 2;
            Viewport viewport = graphics.GraphicsDevice.Viewport;
            float scale = ProportionalSize(0.5f);
            float glyphScale = 0.35f;

            for (int i = 0; i < itemlength; i++)
            {
                DrawFont(strings[i * 2 + 1], new Vector2((1 + i) * viewport.Width / (itemlength + 1), y), font.MeasureString(strings[i * 2 + 1]) / 2, scale);
                // Each glyph is drawn at 0.35 scale from the controller font, ending 5 pixels left
                // of its centred label.
                spriteBatch.DrawString(controllerFont, strings[i * 2], new Vector2((1 + i) * viewport.Width / (itemlength + 1) - font.MeasureString(strings[i * 2 + 1]).X * scale / 2 - controllerFont.MeasureString(strings[i * 2]).X * glyphScale - 5, y), Color.White, 0, new Vector2(0, controllerFont.MeasureString(strings[i * 2]).Y / 2), glyphScale, SpriteEffects.None, 0);
            }
        }

        /// <summary>
        /// Draws a line centred horizontally at the given height, one character at a time, with a
        /// window of three raised, greyed characters moving along it at speed characters per
        /// second.
        /// </summary>
        private void DrawEffectFont(string String, float height, float size, int speed)
        {
            char[] chars = String.ToCharArray();
            // The window positions are taken modulo 15, so it repeats every 15 characters; at t =
            // 1 and speed 30 it covers characters 0 to 2, 15 to 17, and so on.
            List<int> speedDelay = new List<int>()
            {
                (int)((totalGameTime * speed) % (15)),
                (int)((totalGameTime * speed + 1) % (15)),
                (int)((totalGameTime * speed + 2) % (15)),
            };

            for (int i = 0; i < chars.Length; i++)
            {
                float lift = 0;
                Color c = Color.White;
                if (speedDelay.Contains(i % 15))
                {
                    lift = -4;
                    c = Color.LightGray;
                }
                // Each character's x is the scaled width of the text before it, and raised
                // characters move up by 4 times the size.
                DrawFont(chars[i].ToString(), new Vector2(graphics.GraphicsDevice.Viewport.Width / 2, height) - size * font.MeasureString(String) / 2 + size * new Vector2(font.MeasureString(String.Substring(0, i)).X, lift), Vector2.Zero, size, c);
            }
        }

        /// <summary>
        /// Draws a black shadow at the position, then the white text 3 * scale pixels up and left
        /// of it.
        /// </summary>
        private void DrawFont(string str, Vector2 position, Vector2 origin, float scale)
        {
            for (int i = 0; i < 2; i++)
            {
                spriteBatch.DrawString(font, str, position - i * new Vector2(3) * scale, i == 0 ? Color.Black : Color.White, 0, origin, scale, SpriteEffects.None, 0);
            }
        }

        /// <summary>
        /// Same two-pass drawing with the text in colour c, the shadow taking c's alpha so both
        /// fade together.
        /// </summary>
        private void DrawFont(string str, Vector2 position, Vector2 origin, float scale, Color c)
        {
            for (int i = 0; i < 2; i++)
            {
                spriteBatch.DrawString(font, str, position - i * new Vector2(3) * scale, i == 0 ? new Color(Color.Black, c.A) : c, 0, origin, scale, SpriteEffects.None, 0);
            }
        }

        /// <summary>
        /// Chooses the view matrix, advances a running camera flight, then draws the sky, the
        /// fifteen tiles, the board and the pulsing selector with BasicEffect.
        /// </summary>
        private void DrawScene(bool IsMainMenu)
        {
            // The last sprite batch switched the depth test off.
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            #region View
            if (IsMainMenu)
            {
                view = Matrix.CreateLookAt(mainMenuCamPos, cameraLookAt, Vector3.Up);
            }
            else
            {
                // Rotating -90 degrees about X turns the stick's (x, y, 0) into (x, 0, -y), scaled
                // by 10: a stick pushed fully up gives (0, 0, -10).
                Vector3 delta = 10 * Vector3.Transform(new Vector3(GamePad.GetState(player).ThumbSticks.Right, 0), Matrix.CreateRotationX(-MathHelper.PiOver2));
                // The offset moves a tenth of its remaining distance toward the stick target per
                // frame and stops within 0.1; the audio listener follows the offset camera.
                if (Vector3.Distance(cameraOffset, delta) > 0.1f)
                {
                    Vector3 step = delta - cameraOffset;
                    step.Normalize();
                    step *= Vector3.Distance(delta, cameraOffset) / 10;
                    cameraOffset += step;
                    audioListener.Position = inGameCamPos + cameraOffset;
                }
                view = Matrix.CreateLookAt(inGameCamPos + cameraOffset, cameraLookAt, Vector3.Up);
            }
            // Flights override the view chosen above. Arriving at the in-game station starts
            // NewGame with the clock at zero; arriving back at the menu restarts the orbit and
            // opens the main menu.
            if (currentGameState == GameState.ViewMatrixTranslation)
            {
                if (translationDirection == 0)
                {
                    // The flight makes 50 equal steps; the 0.001 tolerance ends it on the step
                    // that reaches the target.
                    if (Vector3.Distance(translatingViewCamPos, inGameCamPos) > 0.001f)
                    {
                        translatingViewCamPos += translatingViewCamVelocity;
                    }
                    else
                    {
                        cameraState = false;
                        activePuzzleTime = 0;
                        currentGameState = GameState.NewGame;
                        audioListener.Position = inGameCamPos;
                    }
                    view = Matrix.CreateLookAt(translatingViewCamPos, cameraLookAt, Vector3.Up);
                }
                else if (translationDirection == 1)
                {
                    if (Vector3.Distance(translatingViewCamPos, mainMenuCamPos) > 0.001f)
                    {
                        translatingViewCamPos += translatingViewCamVelocity;
                    }
                    else
                    {
                        cameraOffset = Vector3.Zero;
                        mainMenuCamMovement = true;
                        translationDirection = 0;
                        currentGameState = GameState.MainMenu;
                    }
                    view = Matrix.CreateLookAt(translatingViewCamPos, cameraLookAt, Vector3.Up);
                }
            }
            #endregion

            #region Skysphere
            // The sky sits at the origin and turns slowly, a sixtieth of a radian per second about
            // X and a twentieth about Y.
            BasicEffect skysphere_effect = (BasicEffect)skysphereModel.Meshes[0].Effects[0];
            skysphere_effect.View = view;
            skysphere_effect.Projection = projection;
            skysphere_effect.World = Matrix.CreateTranslation(Vector3.Zero) * Matrix.CreateRotationX(totalGameTime / 60) * Matrix.CreateRotationY(totalGameTime / 20);
            skysphereModel.Meshes[0].Draw();
            #endregion

            #region Tiles
            // Only the tile in the selected slot gets the sliding offset. When selector is the
            // gap, no tile matches and slidingTile is -1.
            int slidingTile = tile.ToList().IndexOf(selector);
            // Tile i is drawn with the ith image piece at the world position of the slot it
            // occupies.
            for (int i = 0; i < tile.Length; i++)
            {

                // Every effect of the tile mesh gets the same lighting and matrices, and only the
                // first gets the picture piece.
                for (int j = 0; j < tileModel.Meshes[0].Effects.Count; j++)
                {
                    BasicEffect tile_model_effect = (BasicEffect)tileModel.Meshes[0].Effects[j];

                    tile_model_effect.DiffuseColor = Color.White.ToVector3();
                    if (j == 0)
                    {
                        tile_model_effect.TextureEnabled = true;
                        tile_model_effect.Texture = puzzle[activePuzzle].puzzle[i];
                    }
                    tile_model_effect.EnableDefaultLighting();
                    tile_model_effect.View = view;
                    tile_model_effect.Projection = projection;

                    if (i == slidingTile)
                    {
                        tile_model_effect.World = Matrix.CreateTranslation(tileStandardPositions[tile[i]] + tileTranslation);
                    }
                    else
                    {
                        tile_model_effect.World = Matrix.CreateTranslation(tileStandardPositions[tile[i]]);
                    }
                    // Previewing draws each tile in its home slot; full right trigger divides
                    // positions by 1.25, drawing the board at 80% spread.
                    if (IsPreviewing)
                    {
                        tile_model_effect.World = Matrix.CreateTranslation(tileStandardPositions[i] / (1 + GamePad.GetState(player).Triggers.Right / 4));
                    }
                    else if (currentGameState == GameState.Finished || (currentGameState == GameState.InGamePausemenu && previousGameState == GameState.Finished))
                    {
                        // On a solved board, and while paused over one, positions are divided by a
                        // factor swinging between 1 and 1.25, so the board pulses.
                        tile_model_effect.World = Matrix.CreateTranslation(tileStandardPositions[i] / (float)(1 + (Math.Sin(totalGameTime * 5) + 1) / 8));
                    }
                }
                tileModel.Meshes[0].Draw();

            }
            #endregion

            #region Gameboard
            // The board mesh is drawn at the origin beneath the tiles.
            BasicEffect gameboard_model_effect = (BasicEffect)gameboardModel.Meshes[0].Effects[0];
            gameboard_model_effect.EnableDefaultLighting();
            gameboard_model_effect.View = view;
            gameboard_model_effect.Projection = projection;
            gameboard_model_effect.World = Matrix.CreateTranslation(Vector3.Zero);
            gameboardModel.Meshes[0].Draw();
            #endregion

            #region Selector
            // The selector is hidden while previewing and on a solved board.
            if (!IsPreviewing && currentGameState != GameState.Finished)
            {

                BasicEffect selector_model_effect = (BasicEffect)selectorModel.Meshes[0].Effects[0];
                // pulse runs from 0 to 0.5, so the selector's red and blue pulse between 0.5 and 1.
                float pulse = (float)((Math.Sin(totalGameTime * 10) + 1) / 4);
                selector_model_effect.DiffuseColor = new Color(0.5f + pulse, 0, 0.5f + pulse).ToVector3();
                selector_model_effect.EnableDefaultLighting();
                selector_model_effect.View = view;
                selector_model_effect.Projection = projection;
                // The selector spins about Y at three radians per second over the selected slot
                // and moves with the sliding tile.
                selector_model_effect.World = Matrix.CreateRotationY(3 * (totalGameTime)) * Matrix.CreateTranslation(tileStandardPositions[selector] + tileTranslation);
                selectorModel.Meshes[0].Draw();
            }
            #endregion
        }
    }
}
