// STAND-IN, not the real thing: the Xbox 360 console's sign-in (LIVE profiles, friends), Guide
// (keyboard, message compose) and Marketplace (billing) services, which do not exist off the
// console. Only the members the game calls are here, and each does the plainest work that lets
// the game's own code run:
// - Who is signed in comes from the environment variable FIFTEEN_GAMERS (see README.md), for
//   example "One:Sam:live:Ann,Bob;Two:Kim:guest". Nobody is signed in by default.
// - The Guide button (Buttons.BigButton) on a pad signs that pad's configured gamer out, or in.
// - Begin calls return at once; their callback runs at the component's next update.
// - Gamer pictures are blank 64x64 placeholders.
// - The keyboard reads one line from standard input: empty keeps the default text, end of input
//   cancels.
// - The game stays in trial: the Marketplace here answers unpaid, and only a test's own call may
//   change Guide.SimulateTrialMode.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        internal static Game game;
        internal static readonly Queue<AsyncResult> pending = new Queue<AsyncResult>();
        readonly Dictionary<PlayerIndex, SignedInGamer> configured = new Dictionary<PlayerIndex, SignedInGamer>();
        bool started;
        bool[] guideWasDown = new bool[4];

        public GamerServicesComponent(Game game) : base(game)
        {
            // One console session per game: the previous game's handlers and gamers are dropped.
            GamerServicesComponent.game = game;
            pending.Clear();
            SignedInGamer.SignedIn = null;
            SignedInGamer.SignedOut = null;
            SignedInGamer.SignedInGamers = new SignedInGamerCollection();
            string setting = Environment.GetEnvironmentVariable("FIFTEEN_GAMERS") ?? "";
            foreach (string entry in setting.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] field = entry.Split(':');
                SignedInGamer gamer = new SignedInGamer();
                gamer.PlayerIndex = Enum.Parse<PlayerIndex>(field[0].Trim(), true);
                gamer.Gamertag = field[1].Trim();
                for (int i = 2; i < field.Length; i++)
                {
                    if (field[i] == "guest") gamer.IsGuest = true;
                    else if (field[i] == "live") gamer.IsSignedInToLive = true;
                    else gamer.friends.AddRange(field[i].Split(',', StringSplitOptions.RemoveEmptyEntries));
                }
                configured[gamer.PlayerIndex] = gamer;
            }
        }

        public override void Update(GameTime gameTime)
        {
            if (!started)
            {
                // As the console does for gamers already signed in when the game starts.
                started = true;
                foreach (SignedInGamer gamer in configured.Values)
                    SignIn(gamer);
            }
            for (PlayerIndex index = PlayerIndex.One; index <= PlayerIndex.Four; index++)
            {
                bool down = GamePad.GetState(index).IsButtonDown(Buttons.BigButton);
                if (down && !guideWasDown[(int)index] && configured.ContainsKey(index))
                {
                    if (SignedInGamer.SignedInGamers[index] == null)
                        SignIn(configured[index]);
                    else
                    {
                        SignedInGamer.SignedInGamers.gamers.Remove(index);
                        SignedInGamer.SignedOut?.Invoke(null, new SignedOutEventArgs(configured[index]));
                    }
                }
                guideWasDown[(int)index] = down;
            }
            while (pending.Count > 0)
            {
                AsyncResult result = pending.Dequeue();
                result.callback?.Invoke(result);
            }
            base.Update(gameTime);
        }

        static void SignIn(SignedInGamer gamer)
        {
            SignedInGamer.SignedInGamers.gamers[gamer.PlayerIndex] = gamer;
            SignedInGamer.SignedIn?.Invoke(null, new SignedInEventArgs(gamer));
        }

        internal static IAsyncResult Begin(object value, AsyncCallback callback, object state)
        {
            AsyncResult result = new AsyncResult { value = value, callback = callback, AsyncState = state };
            pending.Enqueue(result);
            return result;
        }

        internal static GamerProfile BlankProfile()
        {
            Texture2D picture = new Texture2D(game.GraphicsDevice, 64, 64);
            Color[] data = new Color[64 * 64];
            Array.Fill(data, Color.Gray);
            picture.SetData(data);
            return new GamerProfile { GamerPicture = picture };
        }
    }

    internal class AsyncResult : IAsyncResult
    {
        internal object value;
        internal AsyncCallback callback;
        public object AsyncState { get; set; }
        public WaitHandle AsyncWaitHandle => new ManualResetEvent(true);
        public bool CompletedSynchronously => false;
        public bool IsCompleted => true;
    }

    public class GamerProfile
    {
        public Texture2D GamerPicture { get; internal set; }
    }

    public abstract class Gamer
    {
        public string Gamertag { get; internal set; }

        public IAsyncResult BeginGetProfile(AsyncCallback callback, object asyncState)
        {
            return GamerServicesComponent.Begin(GamerServicesComponent.BlankProfile(), callback, asyncState);
        }

        public GamerProfile EndGetProfile(IAsyncResult result)
        {
            return (GamerProfile)((AsyncResult)result).value;
        }
    }

    public class FriendGamer : Gamer
    {
    }

    public class FriendCollection : ReadOnlyCollection<FriendGamer>
    {
        internal FriendCollection(IList<FriendGamer> list) : base(list)
        {
        }
    }

    public class SignedInGamer : Gamer
    {
        public static EventHandler<SignedInEventArgs> SignedIn;
        public static EventHandler<SignedOutEventArgs> SignedOut;
        public static SignedInGamerCollection SignedInGamers { get; internal set; } = new SignedInGamerCollection();

        internal readonly List<string> friends = new List<string>();
        public PlayerIndex PlayerIndex { get; internal set; }
        public bool IsGuest { get; internal set; }
        public bool IsSignedInToLive { get; internal set; }

        public FriendCollection GetFriends()
        {
            return new FriendCollection(friends.ConvertAll(tag => new FriendGamer { Gamertag = tag }));
        }
    }

    public class SignedInGamerCollection
    {
        internal readonly Dictionary<PlayerIndex, SignedInGamer> gamers = new Dictionary<PlayerIndex, SignedInGamer>();

        public SignedInGamer this[PlayerIndex index] => gamers.TryGetValue(index, out SignedInGamer gamer) ? gamer : null;
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; }
    }

    public static class Guide
    {
        /// <summary>Unpaid: only a test's own call may set this.</summary>
        public static bool SimulateTrialMode { get; set; } = true;
        public static bool IsTrialMode => SimulateTrialMode;
        /// <summary>The stand-in's overlays finish between two frames.</summary>
        public static bool IsVisible => false;

        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Marketplace: the full game can't be bought here; the game stays in trial.");
        }

        public static void ShowComposeMessage(PlayerIndex player, string text, IEnumerable<Gamer> recipients)
        {
            List<string> tags = new List<string>();
            foreach (Gamer gamer in recipients) tags.Add(gamer.Gamertag);
            Console.WriteLine("Message to " + string.Join(", ", tags) + ": " + text);
        }

        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
        {
            Console.WriteLine(title + ": " + description + " [" + defaultText + "]");
            string line = Console.In.ReadLine();
            return GamerServicesComponent.Begin(line == null ? null : line.Length == 0 ? defaultText : line, callback, state);
        }

        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return (string)((AsyncResult)result).value;
        }
    }
}
