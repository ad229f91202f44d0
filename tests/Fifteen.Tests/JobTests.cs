/*
 * Runs MainGame through scripted pad input, one xUnit fact per script. Each fact passes a static
 * iterator to GameRun.Play, with optional signed-in gamers in the FIFTEEN_GAMERS format, the trial
 * flag and the text the keyboard prompt reads. GameRun.Update then advances the script by one
 * frame for each yielded null, stepping into nested helpers such as Tap, Hold, Until and
 * ToMainMenu. The checks read MainGame's private fields by name through reflection, so renaming
 * one of those fields breaks a test when it runs, not when it compiles. A script that finishes
 * makes GameRun exit the game; with exits: true the game must close while the script is still
 * running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Fifteen.Tests
{
    /// <summary>One test for each job of the game (../shared/JOBS.md), in its order.</summary>
    public class JobTests
    {
        [Fact]
        public void StartShowsTheLogoThenTheActivationScreenWithMusic()
        {
            GameRun.Play(Start);
        }

        static IEnumerable Start(GameRun g)
        {
            // The first null lets one frame pass before the first check, so the game has updated
            // once.
            yield return null;
            Assert.Equal("StartUp", g.State);
            yield return g.Until(() => g.State == "ActivationScreen");
            // The activation screen must not appear before totalGameTime reaches 3.
            Assert.True(g.Get<float>("totalGameTime") >= 3);
            // Sorted, trackRandomIndex must be exactly 0 to 7, so each of eight tracks appears
            // once.
            Assert.Equal(Enumerable.Range(0, 8), g.Get<List<int>>("trackRandomIndex").OrderBy(i => i));
            // Music can start after the screen appears, so wait on the player's state rather than
            // checking at once.
            yield return g.Until(() => MediaPlayer.State == MediaState.Playing);
            Assert.True(g.Get<bool>("BackgroundMusicIsPlaying"));
        }

        [Fact]
        public void ActivatingASignedInGamerMakesTheGamerPicturePuzzleOne()
        {
            // Sam is signed in on pad One, without LIVE or friends, at the gamer component's first
            // update.
            GameRun.Play(Activate, "One:Sam");
        }

        static IEnumerable Activate(GameRun g)
        {
            yield return g.ToMainMenu();
            // The list has 24 puzzles here, one more than the 23 seen with nobody signed in; the
            // extra one is the gamer picture at index 1.
            Assert.Equal(24, g.Puzzles.Count);
            Assert.Equal("Gamerpicture", g.PuzzleAt(1).title);
            Assert.Equal("Logo", g.PuzzleAt(0).title);
        }

        [Fact]
        public void MainMenuWrapsGoesBackAndExits()
        {
            GameRun.Play(MainMenu, "One:Sam", exits: true);
        }

        static IEnumerable MainMenu(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.Tap(Buttons.DPadUp);
            // DPadUp from the first item wraps the selection to index 4.
            Assert.Equal(4, g.Get<int>("currentMainMenuItem"));
            yield return g.Tap(Buttons.LeftTrigger);
            Assert.Equal(0, g.Get<int>("currentMainMenuItem"));
            yield return g.Tap(Buttons.RightTrigger);
            yield return g.Tap(Buttons.DPadDown);
            // These checks see only the combined effect of the right trigger and DPadDown, which
            // is selection 0.
            Assert.Equal(0, g.Get<int>("currentMainMenuItem"));
            yield return g.Tap(Buttons.B);
            // Once back on the activation screen, index 1 holds Standard Numbers again, so the
            // gamer picture is gone.
            Assert.Equal("ActivationScreen", g.State);
            Assert.Equal("Standard Numbers", g.PuzzleAt(1).title);
            yield return g.ToMainMenu();
            yield return g.Tap(Buttons.DPadUp);
            // A is held and never released, and Until(() => false) never ends, so only the game
            // closing itself ends this run; Play then asserts that the script was still running.
            g.Pad.Held.Add(Buttons.A);
            yield return g.Until(() => false);
        }

        [Fact]
        public void HowToPlayAndCreditsOpenFromTheMenuAndBReturns()
        {
            GameRun.Play(HelpAndCredits);
        }

        static IEnumerable HelpAndCredits(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.SelectMenuItem(1);
            Assert.Equal("HowToPlay", g.State);
            yield return g.Tap(Buttons.B);
            Assert.Equal("MainMenu", g.State);
            // Two down from How to play.
            yield return g.SelectMenuItem(2);
            Assert.Equal("Credits", g.State);
            yield return g.Tap(Buttons.B);
            Assert.Equal("MainMenu", g.State);
        }

        [Fact]
        public void ChoosingAPuzzleWrapsAndTrialStartsOnlyPuzzleOne()
        {
            GameRun.Play(Choose);
        }

        static IEnumerable Choose(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.SelectMenuItem(0);
            Assert.Equal("SubMenu_newgame", g.State);
            // The new-game menu opens on puzzle 1.
            Assert.Equal(1, g.Get<int>("activePuzzle"));
            yield return g.Tap(Buttons.DPadLeft);
            yield return g.Tap(Buttons.DPadLeft);
            // Two lefts from 1 go to 0 and then wrap to 22, the last of the 23 puzzles.
            Assert.Equal(22, g.Get<int>("activePuzzle"));
            yield return g.Tap(Buttons.RightThumbstickRight);
            // From 22, the right stick wraps to 0, as DPadRight would.
            Assert.Equal(0, g.Get<int>("activePuzzle"));
            yield return g.Tap(Buttons.A);
            yield return g.Tap(Buttons.X);
            // In trial, A and X on puzzle 0 leave both the state and the puzzle count unchanged.
            Assert.Equal("SubMenu_newgame", g.State);
            Assert.Equal(23, g.Puzzles.Count);
            yield return g.Tap(Buttons.DPadRight);
            // Right moves to puzzle 1, and A there starts the game.
            yield return g.Tap(Buttons.A);
            yield return g.Until(() => g.State == "InGame");
        }

        [Fact]
        public void PlayingSlidesTilesUntilTheBoardIsSolved()
        {
            GameRun.Play(Play);
        }

        static IEnumerable Play(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.SelectMenuItem(0);
            yield return g.Tap(Buttons.A);
            // The camera move runs first, so InGame comes only after this state.
            Assert.Equal("ViewMatrixTranslation", g.State);
            yield return g.Until(() => g.State == "InGame");
            Assert.Equal(new Vector3(0, 15, 12.5f), g.Get<Vector3>("inGameCamPos"));

            // The shoulder is held rather than tapped, so it is still down when IsPreviewing is
            // read.
            g.Pad.Held.Add(Buttons.LeftShoulder);
            yield return g.Frames(3);
            Assert.True(g.Get<bool>("IsPreviewing"));
            g.Pad.Held.Remove(Buttons.LeftShoulder);
            yield return g.Hold(Buttons.RightThumbstickRight, 30);
            Assert.True(g.Get<Vector3>("cameraOffset").X > 1);

            // The loop treats each entry as a slot to select and press, so a null solution fails
            // here.
            List<int> solution = Solver.Solve(g.Get<int[]>("tile"), g.Get<int>("empty"), 20);
            Assert.NotNull(solution);
            foreach (int slot in solution)
            {
                int empty = g.Get<int>("empty");
                // The button follows from the slot's offset to the empty slot on a four-wide
                // board: -1 is left, +1 right, -4 up, anything else down. For example, with empty
                // 5 and slot 1, slot == empty - 4, so the tap is DPadUp.
                yield return g.Tap(slot == empty - 1 ? Buttons.DPadLeft : slot == empty + 1 ? Buttons.DPadRight : slot == empty - 4 ? Buttons.DPadUp : Buttons.DPadDown);
                Assert.Equal(slot, g.Get<int>("selector"));
                yield return g.Tap(Buttons.A);
                // Wait for the slide to finish before reading empty for the next move.
                yield return g.Until(() => g.State != "TileTranslating");
            }
            Assert.Equal("Finished", g.State);
            Assert.True(g.Get<float>("activePuzzleTime") > 0);
            yield return g.Tap(Buttons.A);
            yield return g.Until(() => g.State == "MainMenu");
        }

        [Fact]
        public void StartPausesAndThePauseMenuResumesRestartsAndQuits()
        {
            GameRun.Play(Pause);
        }

        static IEnumerable Pause(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.SelectMenuItem(0);
            yield return g.Tap(Buttons.A);
            yield return g.Until(() => g.State == "InGame");
            // A minute of play lets activePuzzleTime grow, so the restart check below means
            // something.
            yield return g.Frames(60);
            yield return g.Tap(Buttons.Start);
            Assert.Equal("InGamePausemenu", g.State);
            yield return g.Tap(Buttons.B);
            Assert.Equal("InGame", g.State);
            yield return g.Tap(Buttons.Start);
            // A on the first pause item resumes; after one DPadDown, A restarts, and the timer
            // falls back under 0.5.
            yield return g.Tap(Buttons.A);
            Assert.Equal("InGame", g.State);
            yield return g.Tap(Buttons.Start);
            yield return g.Tap(Buttons.DPadDown);
            yield return g.Tap(Buttons.A);
            Assert.Equal("InGame", g.State);
            Assert.True(g.Get<float>("activePuzzleTime") < 0.5f);
            yield return g.Tap(Buttons.Start);
            // DPadUp then A picks the item that quits, and after it tile must read 0 to 14 in
            // order.
            yield return g.Tap(Buttons.DPadUp);
            yield return g.Tap(Buttons.A);
            yield return g.Until(() => g.State == "MainMenu");
            Assert.Equal(Enumerable.Range(0, 15), g.Get<int[]>("tile"));
        }

        [Fact]
        public void PaintStudioToolsPaintAndUndo()
        {
            // The trial is off because, in trial, item 2 opens a dialog instead of the studio, as
            // the Unlock test shows.
            GameRun.Play(Paint, trial: false);
        }

        static IEnumerable Paint(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.SelectMenuItem(2);
            Assert.Equal("PaintStudio", g.State);
            // Index 256 * 512 + 256 is pixel (256, 256) of a 512-wide canvas, read from the newest
            // history entry.
            Func<Color> centre = () => g.StudioGet<List<Color[]>>("paintingHistory").Last()[256 * 512 + 256];

            yield return g.Hold(Buttons.A, 3);
            Assert.Equal(Color.Black, centre());
            // One stroke adds one history entry to the single entry the studio starts with.
            Assert.Equal(2, g.StudioGet<List<Color[]>>("paintingHistory").Count);
            yield return g.Tap(Buttons.Back);
            // Back undoes: the centre is white again, and after a second Back only one entry is
            // left.
            Assert.Equal(Color.White, centre());
            yield return g.Tap(Buttons.Back);
            Assert.Single(g.StudioGet<List<Color[]>>("paintingHistory"));

            // B is held during a DPadDown tap, and X during the stick hold; the checks below do
            // not separate which chord set which value.
            g.Pad.Held.Add(Buttons.B);
            yield return g.Tap(Buttons.DPadDown);
            g.Pad.Held.Remove(Buttons.B);
            g.Pad.Held.Add(Buttons.X);
            yield return g.Hold(Buttons.LeftThumbstickUp, 8);
            g.Pad.Held.Remove(Buttons.X);
            yield return g.Tap(Buttons.RightShoulder);
            yield return g.Tap(Buttons.LeftStick);
            Assert.Equal(1, g.StudioGet<int>("activeColor"));
            Assert.Equal(13, g.StudioGet<float>("brushsize"));
            Assert.Equal("Eraser", g.StudioGet<object>("currentTool").ToString());
            Assert.True(g.StudioGet<bool>("toggleGrid"));
            yield return g.Tap(Buttons.Y);
            Assert.True(g.StudioGet<bool>("showHelp"));
        }

        [Fact]
        public void SavingAPaintingNamesItAndAddsItToThePuzzles()
        {
            // The prompt reads this 43-character line, and the title keeps its first 30
            // characters.
            GameRun.Play(Save, trial: false, keyboard: "A painting whose name is longer than thirty\n");
        }

        static IEnumerable Save(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.SelectMenuItem(2);
            Color[] canvas = g.StudioGet<List<Color[]>>("paintingHistory").Last();
            for (int i = 0; i < canvas.Length; i++)
                canvas[i] = new Color(i % 512 / 128 * 60, i / 512 / 128 * 60, 0);
            // Saving takes the picture as last drawn; a slow tick can run many updates between draws.
            int draws = g.Draws;
            yield return g.Until(() => g.Draws > draws);
            yield return g.Tap(Buttons.Start);
            Assert.Equal("PaintStudio_pausemenu", g.State);
            yield return g.Tap(Buttons.DPadDown);
            yield return g.Tap(Buttons.DPadDown);
            // Two downs from the first pause item and then A saves; the keyboard prompt prints its
            // title, which must contain Name Puzzle.
            yield return g.Tap(Buttons.A);
            Assert.Equal("MainMenu", g.State);
            // The saved painting comes after the 23 puzzles of a run with nobody signed in.
            Puzzle saved = g.PuzzleAt(23);
            Assert.Equal("A painting whose name is longe", saved.title);
            Assert.True(saved.IsEditable && saved.IsDeletable);
            Assert.Contains("Name Puzzle", g.Output.ToString());
        }

        [Fact]
        public void AFriendsGamerPictureBecomesADeletablePuzzle()
        {
            // Sam is on LIVE with the friends Ann and Bob, in that order.
            GameRun.Play(Friend, "One:Sam:live:Ann,Bob", trial: false);
        }

        static IEnumerable Friend(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.SelectMenuItem(0);
            yield return g.Tap(Buttons.Y);
            Assert.True(g.Get<bool>("isSelectingFriendGamerpicture"));
            yield return g.Tap(Buttons.DPadLeft);
            // One left from the first friend gives 1, which is Bob, the second friend.
            Assert.Equal(1, g.Get<int>("selectedFriend"));
            yield return g.Tap(Buttons.A);
            Assert.Equal("SubMenu_newgame", g.State);
            // That makes 25 puzzles: 23, plus Sam's picture, plus Bob's.
            Assert.Equal(25, g.Puzzles.Count);
            Assert.Equal(24, g.Get<int>("activePuzzle"));
            Assert.Equal("Bob's Gamerpicture", g.PuzzleAt(24).title);
            Assert.Contains("Message to Bob", g.Output.ToString());
            yield return g.Tap(Buttons.X);
            // X on the friend's puzzle removes it.
            Assert.Equal(24, g.Puzzles.Count);
        }

        [Fact]
        public void SignInChangesOnTheActivePadReturnToTheActivationScreen()
        {
            GameRun.Play(SignInChanges, "One:Sam:live");
        }

        static IEnumerable SignInChanges(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.Tap(Buttons.BigButton);
            Assert.Equal("DialogBox", g.State);
            Assert.Equal(23, g.Puzzles.Count);
            yield return g.Tap(Buttons.A);
            Assert.Equal("ActivationScreen", g.State);
            yield return g.ToMainMenu();
            // Pressing the Guide button a second time on the main menu signs Sam back in from the
            // signed-out state.
            yield return g.Tap(Buttons.BigButton);
            Assert.Equal("DialogBox", g.State);
            yield return g.Tap(Buttons.A);
            yield return g.ToMainMenu();
            Assert.Equal("Gamerpicture", g.PuzzleAt(1).title);

            // A sign-out while the profile is still loading: the picture is not in the list yet.
            yield return g.Tap(Buttons.B);
            // The profile callback runs only at the gamer component's next update, so the sign-out
            // pressed in the same frame as A comes before it.
            yield return g.Tap(Buttons.A, Buttons.BigButton);
            Assert.Equal("Standard Numbers", g.PuzzleAt(2).title);
        }

        [Fact]
        public void BackTurnsTheMusicOffAndOnWithTheNextTrack()
        {
            GameRun.Play(Music);
        }

        static IEnumerable Music(GameRun g)
        {
            yield return g.Until(() => g.State == "ActivationScreen" && MediaPlayer.State == MediaState.Playing);
            yield return g.Tap(Buttons.Back);
            Assert.False(g.Get<bool>("BackgroundMusicIsPlaying"));
            Assert.Equal(MediaState.Stopped, MediaPlayer.State);
            int index = g.Get<int>("trackIndex");
            yield return g.Tap(Buttons.Back);
            // The second Back advances trackIndex by one modulo 8 and plays the song that
            // trackRandomIndex maps it to.
            Assert.Equal((index + 1) % 8, g.Get<int>("trackIndex"));
            List<Song> tracks = g.Get<List<Song>>("track");
            Assert.Same(tracks[g.Get<List<int>>("trackRandomIndex")[(index + 1) % 8]], MediaPlayer.Queue.ActiveSong);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        }

        [Fact]
        public void UnlockingOpensTheMarketplaceAndTheGameStaysInTrial()
        {
            GameRun.Play(Unlock, "One:Sam:live");
        }

        static IEnumerable Unlock(GameRun g)
        {
            yield return g.ToMainMenu();
            // X opens the Marketplace once; item 2 in trial opens a dialog, and A there opens it
            // again, hence two Marketplace lines.
            yield return g.Tap(Buttons.X);
            yield return g.SelectMenuItem(2);
            Assert.Equal("DialogBox", g.State);
            yield return g.Tap(Buttons.A);
            Assert.Equal("MainMenu", g.State);
            Assert.Equal(2, g.Output.ToString().Split("Marketplace").Length - 1);
            Assert.True(Guide.IsTrialMode);
        }
    }
}
