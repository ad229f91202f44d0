using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fifteen.Tests
{
    /// <summary>
    /// Starts MainGame with the stand-in pad as Program.Main does, and plays a script through
    /// that pad frame by frame. A script yields null to wait one frame, or a nested script.
    /// </summary>
    class GameRun : DrawableGameComponent
    {
        public readonly MainGame Main;
        public readonly StandInGamePad Pad;
        public readonly StringWriter Output = new StringWriter();
        readonly Stack<IEnumerator> scripts = new Stack<IEnumerator>();
        int frames;
        public int Draws;

        GameRun(MainGame game, StandInGamePad pad) : base(game)
        {
            Main = game;
            Pad = pad;
        }

        static GameRun()
        {
            // SDL unloads the OpenGL libraries when a game is disposed, but MonoGame keeps some
            // of their functions for the next game: keeping the libraries loaded keeps those valid.
            NativeLibrary.Load("libGL.so.1");
            NativeLibrary.Load("libEGL.so.1");
        }

        public static void Play(Func<GameRun, IEnumerable> script, string gamers = null, bool trial = true, string keyboard = "", bool exits = false)
        {
            // MonoGame leaves the audio system marked as started after a game is disposed.
            FieldInfo audio = typeof(SoundEffect).GetField("_systemState", BindingFlags.NonPublic | BindingFlags.Static);
            audio.SetValue(null, Enum.ToObject(audio.FieldType, 0));
            Environment.SetEnvironmentVariable("FIFTEEN_GAMERS", gamers);
            Guide.SimulateTrialMode = trial;
            Console.SetIn(new StringReader(keyboard));
            TextWriter console = Console.Out;
            try
            {
                using (MainGame game = new MainGame())
                {
                    StandInGamePad pad = new StandInGamePad(game);
                    game.Components.Add(pad);
                    GameRun run = new GameRun(game, pad);
                    Console.SetOut(run.Output);
                    run.scripts.Push(script(run).GetEnumerator());
                    game.Components.Add(run);
                    game.Run();
                    MediaPlayer.Stop();
                    // A script that ends the game stops before its end.
                    Assert.Equal(exits, run.scripts.Count > 0);
                }
            }
            finally
            {
                // MonoGame deletes a disposed game's GL context in the next game's loop, but SDL has
                // quit and freed it by then, and the next game's context can stand at that address.
                ((IList)typeof(GraphicsDevice).GetField("_disposeContexts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
                Console.SetOut(console);
                Guide.SimulateTrialMode = true;
            }
        }

        public override void Update(GameTime gameTime)
        {
            if (++frames > 60 * 120) throw new TimeoutException("script still running after " + frames + " frames");
            while (scripts.Count > 0)
            {
                IEnumerator top = scripts.Peek();
                if (!top.MoveNext()) scripts.Pop();
                else if (top.Current is IEnumerable nested) scripts.Push(nested.GetEnumerator());
                else return;
            }
            Game.Exit();
        }

        public override void Draw(GameTime gameTime)
        {
            Draws++;
        }

        public T Get<T>(string field)
        {
            return (T)typeof(MainGame).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Main);
        }

        public void Set(string field, object value)
        {
            typeof(MainGame).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).SetValue(Main, value);
        }

        public string State => Get<object>("currentGameState").ToString();
        public IList Puzzles => Get<IList>("puzzle");
        public Puzzle PuzzleAt(int index) => (Puzzle)Puzzles[index];
        public object Studio => Get<object>("paintStudio");

        public T StudioGet<T>(string field)
        {
            return (T)Studio.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Studio);
        }

        public IEnumerable Until(Func<bool> condition)
        {
            while (!condition()) yield return null;
        }

        public IEnumerable Frames(int count)
        {
            for (int i = 0; i < count; i++) yield return null;
        }

        /// <summary>Presses and releases buttons; returns once the game has seen the release.</summary>
        public IEnumerable Tap(params Buttons[] buttons)
        {
            Pad.Held.UnionWith(buttons);
            yield return null;
            Pad.Held.ExceptWith(buttons);
            yield return Frames(3);
        }

        public IEnumerable Hold(Buttons button, int frames)
        {
            Pad.Held.Add(button);
            yield return Frames(frames);
            Pad.Held.Remove(button);
            yield return Frames(2);
        }

        public IEnumerable ToMainMenu()
        {
            yield return Until(() => State == "ActivationScreen");
            yield return Tap(Buttons.A);
            yield return Until(() => State == "MainMenu");
        }

        /// <summary>Moves the main menu selection down to item and selects it.</summary>
        public IEnumerable SelectMenuItem(int item)
        {
            for (int i = 0; i < item; i++) yield return Tap(Buttons.DPadDown);
            yield return Tap(Buttons.A);
        }
    }
}
