/*
 * Draws a pause overlay with a dimmed screen, a dark panel, a highlight band on the selected row,
 * a "Paused" title and one label per row. Callers move the selection with FirstItem, NextItem and
 * PreviousItem, which wrap within the item count.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Fifteen{
    class PauseMenu{
        private Viewport viewport;
        private Texture2D blankTexture;
        private int items;
        public int currentActiveItem;
        private string[] label;
        public PauseMenu(int _items, Viewport _viewport, Texture2D _blankTexture, params string[] _label){
            items = _items;
            viewport = _viewport;
            blankTexture = _blankTexture;
            label = _label;
        }
        public void FirstItem(){
            currentActiveItem = 0;
        }
        public void NextItem(){
            currentActiveItem++;
            // Wraps past the last item to zero, so with 3 items 2 becomes 0.
            currentActiveItem %= items;
        }
        public void PreviousItem(){
            currentActiveItem--;
            // Wraps below zero to the last item, so with 3 items 0 becomes 2.
            if(currentActiveItem < 0) currentActiveItem += items;
        }
        public void Draw(SpriteBatch spriteBatch, SpriteFont font, float gameTime){
            spriteBatch.Draw(blankTexture, new Rectangle(0, 0, viewport.Width, viewport.Height),
                new Color(Color.Black, 0.5f));
            spriteBatch.Draw(blankTexture, new Rectangle(viewport.Width/5, viewport.Height/5, 
                2*viewport.Width/5, 3*viewport.Height/5), new Color(Color.Black, 0.75f));
            // The band is one of items equal rows of the panel, which covers three fifths of the
            // height. With integer math, height 600 and 4 items give 360/4 = 90 pixel rows.
            spriteBatch.Draw(blankTexture, new Rectangle(viewport.Width/5, viewport.Height/5 + 
                currentActiveItem*3*viewport.Height/5/items, 2*viewport.Width/5, 3*viewport.Height/5/items),
                new Color(Color.White, 0.25f));
            DrawFont(spriteBatch, font, "Paused", new Vector2(viewport.Width/5 + 10, 
                viewport.Height/5 - 0.75f*font.MeasureString("Paused").Y), Vector2.Zero, 0.75f);
            
            // Each label is centred in its row by half its height as origin. The label array must
            // hold at least items strings. The selected label's alpha pulses between 0.2 and 1
            // with gameTime.
            for(int i = 0;i < items;i++)
                DrawFont(spriteBatch, font, label[i], new Vector2(viewport.Width/5 + 10, 
                    viewport.Height/5 + i*3*viewport.Height/5/items + 3*viewport.Height/5/items/2), 
                    new Vector2(0, font.MeasureString(label[i]).Y/2), 0.75f,
                    new Color(Color.White, (i==currentActiveItem)?0.6f + (float)Math.Sin(gameTime*10)*0.4f:1));
        }
        /// <summary>
        /// Draws a black copy first, then a white copy shifted up-left by 3*scale pixels, giving a
        /// drop shadow.
        /// </summary>
        private void DrawFont(SpriteBatch spriteBatch, SpriteFont font, string str, Vector2 position, 
            Vector2 origin, float scale){
            for(int i = 0;i < 2;i++)
                spriteBatch.DrawString(font, str, position - i*new Vector2(3*scale), 
                    (i == 0) ? Color.Black : Color.White, 0.0f, origin, scale, SpriteEffects.None, 0.0f);
        }
        private void DrawFont(SpriteBatch spriteBatch, SpriteFont font, string str, Vector2 position, 
            Vector2 origin, float scale, Color c){
            for(int i = 0;i < 2;i++)
                spriteBatch.DrawString(font, str, position - i*new Vector2(3*scale), 
                    (i == 0) ? new Color(Color.Black, c.A) : c, 0.0f, origin, scale, SpriteEffects.None, 0.0f);
        }
    }
}
