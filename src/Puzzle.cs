/*
 * Splits one picture into a 4×4 grid of 16 separate tile textures, and keeps them with a title, a
 * thumbnail and edit and delete flags.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Fifteen
{
	public class Puzzle
	{
		public string title;

		public Texture2D miniMap;

		public Texture2D[] puzzle;

		public bool IsEditable = false;
		public bool IsDeletable = false;

		public Puzzle(Texture2D miniMap, string title, bool IsEditable, bool IsDeletable, GraphicsDevice gDevice)
		{
			this.title = title;
			this.miniMap = miniMap;
			this.puzzle = CreatePuzzle(miniMap, gDevice);
			this.IsEditable = IsEditable;
			this.IsDeletable = IsDeletable;
		}

		/// <summary>
		/// Tiles are produced row by row, so tile index y * 4 + x matches its grid cell. Each is
		/// width/4 by height/4 with integer division, so on a 514-px-wide image the rightmost 2 px
		/// columns are dropped.
		/// </summary>
		public static Texture2D[] CreatePuzzle(Texture2D TextureIn, GraphicsDevice gDevice)
		{
			List<Texture2D> outputPuzzle = new List<Texture2D>();

			for (int y = 0; y < 4; y++)
			{
				for (int x = 0; x < 4; x++)
				{
					if (y * 4 + x < 16)
					{
						Texture2D texture = TextureIn;

						Color[] data = new Color[texture.Width / 4 * (texture.Height / 4)];

						texture.GetData(0, new Rectangle(texture.Width / 4 * x, texture.Height / 4 * y, texture.Width / 4, texture.Height / 4), data, 0, texture.Width / 4 * (texture.Height / 4));

						// The cut-out pixels are copied into a new texture, so every tile is
						// separate from the source.
						texture = new Texture2D(gDevice, texture.Width / 4, texture.Height / 4);
						texture.SetData(data);

						outputPuzzle.Add(texture);
					}
				}

			}

			return outputPuzzle.ToArray();
		}


	}
}
