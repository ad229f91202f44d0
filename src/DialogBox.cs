/*
 * Holds a dialog's header and message text plus the game state number it targets; the constructor
 * only stores its three arguments.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace Fifteen{
    class DialogBox{
        public string header = "", message = "";
        public int targetGameState;
        public DialogBox(string _header, string _message, int _targetGameState){
            header = _header;
            message = _message;
            targetGameState = _targetGameState;
        }
    }
}
