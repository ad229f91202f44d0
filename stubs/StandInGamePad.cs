// STAND-IN, not the real thing: an Xbox 360 controller for machines that have none. It attaches
// one SDL virtual game controller, which MonoGame's own GamePad reads as PlayerIndex.One, and
// sets its buttons, triggers and sticks from the keyboard (keys in README.md) as each key goes down
// or up, and each frame from the buttons a test puts in Held.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Fifteen
{
    public class StandInGamePad : GameComponent
    {
        const string Sdl = "StandInGamePadSdl";
        static bool resolverSet;

        [DllImport(Sdl)] static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);
        [DllImport(Sdl)] static extern IntPtr SDL_JoystickOpen(int index);
        [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte down);
        [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
        [DllImport(Sdl)] static extern void SDL_JoystickUpdate();

        // SDL's button order.
        static readonly Buttons[] buttonOrder = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back,
            Buttons.BigButton, Buttons.Start, Buttons.LeftStick, Buttons.RightStick, Buttons.LeftShoulder,
            Buttons.RightShoulder, Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };

        public static readonly Dictionary<Keys, Buttons> KeyMap = new Dictionary<Keys, Buttons>
        {
            { Keys.Enter, Buttons.A }, { Keys.Back, Buttons.B }, { Keys.X, Buttons.X }, { Keys.Y, Buttons.Y },
            { Keys.Space, Buttons.Start }, { Keys.Tab, Buttons.Back }, { Keys.G, Buttons.BigButton },
            { Keys.F, Buttons.LeftStick }, { Keys.Q, Buttons.LeftShoulder }, { Keys.E, Buttons.RightShoulder },
            { Keys.Z, Buttons.LeftTrigger }, { Keys.C, Buttons.RightTrigger },
            { Keys.Up, Buttons.DPadUp }, { Keys.Down, Buttons.DPadDown }, { Keys.Left, Buttons.DPadLeft }, { Keys.Right, Buttons.DPadRight },
            { Keys.W, Buttons.LeftThumbstickUp }, { Keys.S, Buttons.LeftThumbstickDown }, { Keys.A, Buttons.LeftThumbstickLeft }, { Keys.D, Buttons.LeftThumbstickRight },
            { Keys.I, Buttons.RightThumbstickUp }, { Keys.K, Buttons.RightThumbstickDown }, { Keys.J, Buttons.RightThumbstickLeft }, { Keys.L, Buttons.RightThumbstickRight },
        };

        /// <summary>Buttons held down besides the keyboard's.</summary>
        public readonly HashSet<Buttons> Held = new HashSet<Buttons>();

        readonly IntPtr joystick;
        readonly HashSet<Buttons> keysDown = new HashSet<Buttons>();
        readonly Action pumpEvents;

        public StandInGamePad(Game game) : base(game)
        {
            if (!resolverSet)
            {
                // Bind to the very SDL library MonoGame loaded, so that its GamePad sees this pad.
                IntPtr library = (IntPtr)typeof(Game).Assembly.GetType("Sdl").GetField("NativeLibrary", BindingFlags.Public | BindingFlags.Static).GetValue(null);
                NativeLibrary.SetDllImportResolver(typeof(StandInGamePad).Assembly, (name, assembly, path) => name == Sdl ? library : IntPtr.Zero);
                resolverSet = true;
            }
            joystick = SDL_JoystickOpen(SDL_JoystickAttachVirtual(1, 6, 15, 0));
            // The window reports keys while MonoGame pumps events, before Update: the game reads
            // the pad as it is in this frame, as it would a real one.
            game.Window.KeyDown += (sender, e) => Key(e.Key, true);
            game.Window.KeyUp += (sender, e) => Key(e.Key, false);
            // A tick that is behind runs several Updates without pumping events in between, so a key
            // let go during a long Update (the keyboard stand-in waits on the terminal) would reach
            // the game an Update late: each Update ends by pumping MonoGame's events.
            object platform = typeof(Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
            pumpEvents = (Action)Delegate.CreateDelegate(typeof(Action), platform, "SdlRunLoop");
        }

        void Key(Keys key, bool down)
        {
            if (!KeyMap.TryGetValue(key, out Buttons button)) return;
            if (down) keysDown.Add(button);
            else keysDown.Remove(button);
            Apply();
        }

        public override void Update(GameTime gameTime)
        {
            Apply();
            pumpEvents();
            base.Update(gameTime);
        }

        void Apply()
        {
            HashSet<Buttons> down = new HashSet<Buttons>(Held);
            down.UnionWith(keysDown);

            for (int i = 0; i < buttonOrder.Length; i++)
                SDL_JoystickSetVirtualButton(joystick, i, (byte)(down.Contains(buttonOrder[i]) ? 1 : 0));
            SetAxis(0, down, Buttons.LeftThumbstickLeft, Buttons.LeftThumbstickRight);
            SetAxis(1, down, Buttons.LeftThumbstickUp, Buttons.LeftThumbstickDown);
            SetAxis(2, down, Buttons.RightThumbstickLeft, Buttons.RightThumbstickRight);
            SetAxis(3, down, Buttons.RightThumbstickUp, Buttons.RightThumbstickDown);
            SDL_JoystickSetVirtualAxis(joystick, 4, down.Contains(Buttons.LeftTrigger) ? short.MaxValue : short.MinValue);
            SDL_JoystickSetVirtualAxis(joystick, 5, down.Contains(Buttons.RightTrigger) ? short.MaxValue : short.MinValue);
            SDL_JoystickUpdate();
        }

        void SetAxis(int axis, HashSet<Buttons> down, Buttons negative, Buttons positive)
        {
            SDL_JoystickSetVirtualAxis(joystick, axis, down.Contains(negative) ? short.MinValue : down.Contains(positive) ? short.MaxValue : (short)0);
        }
    }
}
