/*
 * Keeps the text from a finished Guide keyboard input and sets error when it is null; Reset clears
 * both before the next request.
 */
using Microsoft.Xna.Framework.GamerServices;
using System;

namespace Fifteen{
    class TextInput{
        private string returnText;
        public bool error;

        public void SetText(IAsyncResult result){
			returnText = Guide.EndShowKeyboardInput(result);
			if(returnText == null){
				error = true; return;
			}
        }

        public string GetText(){
            return returnText;
        }
        public void Reset(){
            error = false;
			returnText = null;
        }
    }
}
