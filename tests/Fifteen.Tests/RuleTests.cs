/*
 * Drives the game through scripted button taps and checks its rules on the resulting state:
 * shuffle length, which tile may slide, guest and trial menu gates, save warnings and picture
 * loading. Each test hands GameRun.Play a coroutine that yields input steps and waits, then reads
 * game fields by name through Get, StudioGet, State and PuzzleAt. The shuffle tests go through
 * PlayShuffledBy, which puts a scripted Random in place only while a new game is being set up, so
 * the moves it counts are the shuffle's alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Fifteen.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>Always steps the gap up, left, down, right: round the bottom-right 2x2 block.</summary>
        class RoundTheCorner : Random
        {
            /// <summary>
            /// Counts only the calls made with a limit of 4; the tests read this count as the
            /// number of shuffle moves.
            /// </summary>
            public int Moves;
            /// <summary>
            /// A limit of 4 cycles through 1, 0, 3, 2, so every fourth call brings the gap back to
            /// where it began; any other limit gets 0.
            /// </summary>
            public override int Next(int maxValue) => maxValue == 4 ? new[] { 1, 0, 3, 2 }[Moves++ % 4] : 0;
        }

        static void PlayShuffledBy(RoundTheCorner random, Func<GameRun, IEnumerable> script, bool trial)
        {
            GameRun.Play(g => Shuffled(g, random, script), trial: trial);
        }

        /// <summary>
        /// Starts a new game from the first main menu item with the scripted Random in place, and
        /// puts the game's own Random back before the script runs.
        /// </summary>
        static IEnumerable Shuffled(GameRun g, RoundTheCorner random, Func<GameRun, IEnumerable> script)
        {
            yield return g.ToMainMenu();
            Random real = g.Get<Random>("random");
            g.Set("random", random);
            yield return g.SelectMenuItem(0);
            yield return g.Tap(Buttons.A);
            yield return g.Until(() => g.State == "InGame");
            // Restored once the game reaches InGame, so taps in the script draw nothing more from
            // the scripted Random and Moves stays at the shuffle's count.
            g.Set("random", real);
            yield return script(g);
        }

        /// <summary>
        /// Traced through: 20 moves are five whole rounds, which leaves the gap at 15; 150 moves
        /// are 37 rounds and two steps more, which leaves it at 10.
        /// </summary>
        [Theory]
        [InlineData(true, 20, 15)]
        [InlineData(false, 150, 10)]
        public void TheShuffleMakesTwentyMovesInTrialAndHundredFiftyInTheFullGame(bool trial, int moves, int empty)
        {
            RoundTheCorner random = new RoundTheCorner();
            PlayShuffledBy(random, g => Check(g, random, moves, empty), trial);
        }

        static IEnumerable Check(GameRun g, RoundTheCorner random, int moves, int empty)
        {
            Assert.Equal(moves, random.Moves);
            // Every 12 moves round the corner give the solved board back.
            Assert.Equal(empty, g.Get<int>("empty"));
            yield break;
        }

        [Fact]
        public void OnlyTheTileNextToTheGapSlidesAndAnUnsolvedBoardPlaysOn()
        {
            PlayShuffledBy(new RoundTheCorner(), Slide, true);
        }

        static IEnumerable Slide(GameRun g)
        {
            // The gap is in the bottom-right corner: nothing lies right of it or below it.
            int selector = g.Get<int>("selector");
            // Right from the gap and a left trigger both lead nowhere, so the selector must not
            // move; the right trigger then picks slot 11, the slot above the gap.
            yield return g.Tap(Buttons.DPadRight);
            yield return g.Tap(Buttons.LeftTrigger);
            Assert.Equal(selector, g.Get<int>("selector"));
            yield return g.Tap(Buttons.RightTrigger);
            Assert.Equal(11, g.Get<int>("selector"));
            // Finds the index whose entry is 11, the tile now in slot 11, so the same tile can be
            // followed after it slides.
            int tile = Array.IndexOf(g.Get<int[]>("tile"), 11);
            yield return g.Tap(Buttons.A);
            yield return g.Until(() => g.State != "TileTranslating");
            // The shuffled board is still unsolved after this slide, so the game goes back to
            // InGame and does not leave it.
            Assert.Equal("InGame", g.State);
            Assert.Equal(15, g.Get<int[]>("tile")[tile]);
            Assert.Equal(11, g.Get<int>("empty"));
        }

        [Fact]
        public void AGuestOpensTheMainMenuAtOnceAndKeepsTheBuiltInPuzzles()
        {
            GameRun.Play(Guest, "One:Kim:guest");
        }

        static IEnumerable Guest(GameRun g)
        {
            yield return g.Until(() => g.State == "ActivationScreen");
            // Start on the activation screen must lead straight to the main menu, with no screen
            // in between.
            yield return g.Tap(Buttons.Start);
            Assert.Equal("MainMenu", g.State);
            yield return g.Tap(Buttons.B);
            // The 23 built-in puzzles are indexed from 0, and the counts before and after the
            // dialog show the guest gains or loses none.
            Assert.Equal(23, g.Puzzles.Count);
            Assert.Equal("Standard Numbers", g.PuzzleAt(1).title);
            yield return g.Tap(Buttons.Start);
            yield return g.Tap(Buttons.BigButton);
            Assert.Equal("DialogBox", g.State);
            yield return g.Tap(Buttons.A);
            Assert.Equal(23, g.Puzzles.Count);
            Assert.Equal("Standard Numbers", g.PuzzleAt(1).title);
        }

        [Fact]
        public void TrialClosesThePaintStudioAndAllowsOnlyPuzzleTwoToASignedInGamer()
        {
            GameRun.Play(TrialGate, "One:Sam");
        }

        static IEnumerable TrialGate(GameRun g)
        {
            yield return g.ToMainMenu();
            // In the trial, choosing the third main menu item raises dialog box 2 and does not
            // open the studio; A dismisses it and returns to the menu.
            yield return g.SelectMenuItem(2);
            Assert.Equal("DialogBox", g.State);
            Assert.Equal(2, g.Get<int>("currentDialogBox"));
            yield return g.Tap(Buttons.A);
            Assert.Equal("MainMenu", g.State);
            yield return g.SelectMenuItem(0);
            yield return g.Tap(Buttons.A);
            Assert.Equal("SubMenu_newgame", g.State);
            // One step right of the first choice is the one puzzle the trial allows, and
            // confirming it starts the board view.
            yield return g.Tap(Buttons.DPadRight);
            yield return g.Tap(Buttons.A);
            Assert.Equal("ViewMatrixTranslation", g.State);
        }

        [Fact]
        public void SavingWarnsOfEqualPiecesAndACancelledKeyboardSavesNothing()
        {
            // The keyboard answers one request with an empty line, and that line is used up by the
            // first save.
            GameRun.Play(SaveWarnings, trial: false, keyboard: "\n");
        }

        static IEnumerable SaveWarnings(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.SelectMenuItem(2);
            yield return g.Tap(Buttons.Start);
            // Down twice from the pause menu reaches the save entry; a canvas with equal pieces
            // raises dialog box 1, and B returns to painting.
            yield return g.Tap(Buttons.DPadDown);
            yield return g.Tap(Buttons.DPadDown);
            yield return g.Tap(Buttons.A);
            Assert.Equal("DialogBox", g.State);
            Assert.Equal(1, g.Get<int>("currentDialogBox"));
            yield return g.Tap(Buttons.B);
            Assert.Equal("PaintStudio", g.State);
            yield return g.Tap(Buttons.Start);
            yield return g.Tap(Buttons.A);
            yield return g.Tap(Buttons.A);
            Assert.Equal("MainMenu", g.State);
            // The saved puzzle lands at index 23, the first index past the 23 built-ins.
            Assert.Equal("Puzzle 23", g.PuzzleAt(23).title);

            // The keyboard's input has ended now: it is cancelled.
            yield return g.SelectMenuItem(2);
            yield return g.Tap(Buttons.Start);
            yield return g.Tap(Buttons.A);
            Assert.Equal("DialogBox", g.State);
            yield return g.Tap(Buttons.A);
            Assert.Equal("PaintStudio_pausemenu", g.State);
            // 24 is the 23 built-ins plus the first save; the cancelled keyboard adds nothing and
            // leaves the pause menu open.
            Assert.Equal(24, g.Puzzles.Count);
        }

        [Fact]
        public void LoadSkipsPicturesThatAreNotEditableAndClearWhitensTheCanvas()
        {
            GameRun.Play(Load, "One:Sam:live:Ann,Bob", trial: false);
        }

        static IEnumerable Load(GameRun g)
        {
            yield return g.ToMainMenu();
            yield return g.SelectMenuItem(0);
            yield return g.Tap(Buttons.Y);
            yield return g.Tap(Buttons.A);
            yield return g.Tap(Buttons.Y);
            yield return g.Tap(Buttons.DPadLeft);
            yield return g.Tap(Buttons.A);
            // After the Y, A, Y, left, A sequence, three puzzles beyond the 23 built-ins are
            // present.
            Assert.Equal(26, g.Puzzles.Count);
            yield return g.Tap(Buttons.B);
            yield return g.SelectMenuItem(2);
            yield return g.Tap(Buttons.Start);
            for (int i = 0; i < 3; i++) yield return g.Tap(Buttons.DPadDown);
            yield return g.Tap(Buttons.A);
            Assert.Equal("PaintStudio_loadpuzzle", g.State);
            yield return g.Tap(Buttons.DPadRight);
            // Right from the first choice must land on puzzle 2, passing over any picture that
            // cannot be edited.
            Assert.Equal(2, g.Get<int>("activePuzzle"));
            yield return g.Tap(Buttons.A);
            Assert.Equal("PaintStudio", g.State);
            // Holds 512 by 512 colours for a mini map's data, and is reused in the second
            // comparison, where GetData overwrites it.
            Color[] picture = new Color[512 * 512];
            g.PuzzleAt(2).miniMap.GetData(picture);
            // The newest entry in the painting history is the loaded canvas, so it must equal the
            // puzzle's picture pixel for pixel.
            Assert.Equal(picture, g.StudioGet<List<Color[]>>("paintingHistory").Last());

            yield return g.Tap(Buttons.Start);
            yield return g.Tap(Buttons.DPadUp);
            yield return g.Tap(Buttons.DPadUp);
            yield return g.Tap(Buttons.A);
            Assert.Equal("PaintStudio", g.State);
            // After the clear entry, every pixel of the newest history canvas must be white.
            Assert.All(g.StudioGet<List<Color[]>>("paintingHistory").Last(), c => Assert.Equal(Color.White, c));
            yield return g.Tap(Buttons.Start);
            yield return g.Tap(Buttons.DPadDown);
            yield return g.Tap(Buttons.DPadDown);
            yield return g.Tap(Buttons.A);
            Assert.Equal("PaintStudio_loadpuzzle", g.State);
            yield return g.Tap(Buttons.DPadLeft);
            // Left from puzzle 2 must reach the puzzle titled Checker, and the loaded canvas must
            // then match the mini map of puzzle 23.
            Assert.Equal("Checker", g.PuzzleAt(g.Get<int>("activePuzzle")).title);
            yield return g.Tap(Buttons.A);
            Assert.Equal("PaintStudio", g.State);
            g.PuzzleAt(23).miniMap.GetData(picture);
            Assert.Equal(picture, g.StudioGet<List<Color[]>>("paintingHistory").Last());
            yield return g.Tap(Buttons.Start);
            yield return g.Tap(Buttons.DPadDown);
            yield return g.Tap(Buttons.A);
            Assert.Equal("MainMenu", g.State);
        }
    }
}
