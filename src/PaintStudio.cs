/*
 * Runs a gamepad-driven paint program on a 512×512 canvas stored as an undo stack of flat colour
 * arrays whose last entry is the live picture. Update reads one player's pad each frame, moves a
 * marker, switches tool, colour and brush size, and writes strokes or finished shapes into the top
 * snapshot. Draw then uploads that top snapshot into a texture and overlays the side panels, grid,
 * shape preview, marker and help screen. Button edges are found by comparing the current pad with
 * the state saved at the end of the previous Update, so Update must run once per frame before
 * Draw.
 */
using System;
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
	class PaintStudio
	{

		Viewport viewport;
		GamePadState previousGamePadState;

		Texture2D blankTexture;

		Texture2D painting;
		/// <summary>
		/// Row-major pixel index is y * 512 + x, the same layout VectorToIndex produces.
		/// </summary>
		Color[] paintingColorData = new Color[512 * 512];
		/// <summary>
		/// Each stroke or shape appends a full copy of the top snapshot; undo pops it, and at least
		/// one snapshot is always kept.
		/// </summary>
		List<Color[]> paintingHistory;

		PlayerIndex player;

		/// <summary>
		/// Reset to 0 at the start of every Update and raised only while X or B is held.
		/// </summary>
		int controlfocus = 0; //0 = tool, 1 = brushsize, 2 = colorpicker.

		bool showHelp = false;
		Texture2D sidepanelRightTexture;
		Texture2D sidepanelRightSelectorTexture;
		Texture2D sidepanelLeftTexture;
		Texture2D sidepanelLeftSelectorTexture;
		Texture2D bottompanelTexture;
		Texture2D bottompanelSelectorTexture;

		bool IsPainting = false;

		bool toggleGrid = false;
		Texture2D gridTexture;

		bool IsDrawingShape = false;
		/// <summary>
		/// The value (-1, -1) marks that no shape has been started yet.
		/// </summary>
		Vector2 shapeStartingPoint;
		Rectangle shapeRect;
		Texture2D shapeElipseTexture;

		PaintTool currentTool = PaintTool.Brush;
		Texture2D paintMarkerShapeTexture;
		Texture2D paintMarkerColorPickerTexture;

		Vector2 paintMarker;
		Vector2 previousPaintMarker;
		/// <summary>
		/// Angle of the last marker movement, used to turn the brush marker; it becomes 0 when the
		/// marker is still, since Atan2(0, 0) is 0.
		/// </summary>
		float paintMarkerRotation;

		List<Color> color = new List<Color>()
		{
			Color.Black,
			Color.White,
			Color.Gray,
			Color.Red,
			Color.DarkRed,
			Color.Orange,
			Color.Yellow,
			Color.LimeGreen,
			Color.Green,
			Color.LightBlue,
			Color.MidnightBlue,
			Color.Purple,
			Color.Pink,
			Color.Magenta
		};
		int activeColor = 0;

		Texture2D helpscreenTexture;

		float brushsize = 11;

		public PauseMenu pauseMenu;

		public PaintStudio(GraphicsDevice graphicsDevice, Texture2D _blankTexture,
			 Texture2D _sidepanelRightTexture, Texture2D _sidepanelRightSelectorTexture,
			 Texture2D _sidepanelLeftTexture, Texture2D _sidepanelLeftSelectorTexture,
			 Texture2D _bottompanelTexture, Texture2D _bottompanelselectorTexture,
			 Texture2D _paintMarkerShapeTexture, Texture2D _paintMarkerColorPickerTexture, Texture2D _helpscreenTexture,
			Texture2D _gridTexture)
		{
			// Called first so paintingHistory holds its initial white snapshot before anything
			// reads it.
			DefaultSettings();

			viewport = graphicsDevice.Viewport;

			blankTexture = _blankTexture;

			pauseMenu = new PauseMenu(5, viewport, blankTexture, new string[5] { "Resume", "Clear Painting", "Save", "Load", "Quit" });

			painting = new Texture2D(graphicsDevice, 512, 512);
			paintMarkerShapeTexture = _paintMarkerShapeTexture;
			paintMarkerColorPickerTexture = _paintMarkerColorPickerTexture;
			previousPaintMarker = paintMarker;

			sidepanelRightTexture = _sidepanelRightTexture;
			sidepanelRightSelectorTexture = _sidepanelRightSelectorTexture;
			sidepanelLeftTexture = _sidepanelLeftTexture;
			sidepanelLeftSelectorTexture = _sidepanelLeftSelectorTexture;
			bottompanelTexture = _bottompanelTexture;
			bottompanelSelectorTexture = _bottompanelselectorTexture;

			helpscreenTexture = _helpscreenTexture;

			gridTexture = _gridTexture;

			// Builds a white disc of radius 256 with transparent corners; Draw stretches it over
			// shapeRect and tints it to preview the ellipse tool.
			shapeElipseTexture = new Texture2D(graphicsDevice, 512, 512);
			Color[] elipseColor = new Color[512 * 512];

			for (int y = 0; y < 512; y++)
			{
				for (int x = 0; x < 512; x++)
				{
					if (Vector2.Distance(new Vector2(512 / 2), new Vector2(x, y)) < 512 / 2)
					{
						elipseColor[y * 512 + x] = new Color(Color.White, 255);
					}
					else
					{
						elipseColor[y * 512 + x] = new Color(Color.White, 0);
					}
				}
			}
			shapeElipseTexture.SetData(elipseColor);
		}

		public void SetPlayerIndex(PlayerIndex _player)
		{
			player = _player;
		}
		public void Update()
		{
			// While help is shown, each frame only records the pad state until Y goes from down to
			// up, then normal handling continues in that same frame.
			if (showHelp)
			{
				if (GamePad.GetState(player).IsButtonUp(Buttons.Y) && previousGamePadState.IsButtonDown(Buttons.Y))
				{
					showHelp = false;
				}
				else
				{
					previousGamePadState = GamePad.GetState(player);
					return;
				}

			}

			controlfocus = 0;

			if (IsButtonDownOnce(Buttons.Y))
			{
				showHelp = true;
				return;
			}

			if (IsButtonDownOnce(Buttons.LeftStick))
			{
				toggleGrid = !toggleGrid;
			}

			// Brush size and colour can change only between strokes, and holding X or B takes
			// focus away from the marker and tools below.
			if (!IsPainting)
			{
				if (GamePad.GetState(player).IsButtonDown(Buttons.X))
				{
					controlfocus = 1;

					//brushsize up/down
					if (GamePad.GetState(player).IsButtonDown(Buttons.LeftThumbstickUp))
					{
						// Not edge-detected, so holding the stick keeps growing the size by 0.25
						// per frame until the clamp to 1..20.
						brushsize += 0.25f;
					}
					if (GamePad.GetState(player).IsButtonDown(Buttons.LeftThumbstickDown))
					{
						brushsize -= 0.25f;
					}
					brushsize = MathHelper.Clamp(brushsize, 1, 20);
				}
				else if (GamePad.GetState(player).IsButtonDown(Buttons.B))
				{
					controlfocus = 2;
					//color up/down
					if (IsButtonDownOnce(Buttons.LeftThumbstickUp) || IsButtonDownOnce(Buttons.DPadUp))
					{
						activeColor--;
					}
					if (IsButtonDownOnce(Buttons.LeftThumbstickDown) || IsButtonDownOnce(Buttons.DPadDown))
					{
						activeColor++;
					}
					// Wraps around the 14-entry palette: going up from index 0 lands on 13, going
					// down from 13 lands on 0.
					if (activeColor < 0)
					{
						activeColor = color.Count() - 1;
					}
					else if (activeColor > color.Count() - 1)
					{
						activeColor = 0;
					}
				}
			}

			if (controlfocus == 0)
			{
				if (!IsPainting)
				{
					//tool up/down
					if (IsButtonDownOnce(Buttons.RightShoulder))
					{
						currentTool++;
					}
					if (IsButtonDownOnce(Buttons.LeftShoulder))
					{
						currentTool--;
					}
					// The enum is stepped arithmetically, so one step past ColorPicker wraps to
					// Brush and one step before Brush wraps to ColorPicker.
					if (currentTool < 0)
					{
						currentTool = PaintTool.ColorPicker;
					}
					else if (currentTool > PaintTool.ColorPicker)
					{
						currentTool = PaintTool.Brush;
					}
				}

				//PaintMarker location
				paintMarker += Vector2.Transform(GamePad.GetState(player, GamePadDeadZone.Circular).ThumbSticks.Left, Matrix.CreateRotationX(MathHelper.Pi)) * (5 * GamePad.GetState(player).Triggers.Right + 1) / (GamePad.GetState(player).Triggers.Left + 1);
				paintMarker = Vector2.Clamp(paintMarker, new Vector2(0), new Vector2(512 - 1));

				//Painting
				if (GamePad.GetState(player).IsButtonDown(Buttons.A))
				{
					// On the first frame of a stroke, the top snapshot is duplicated so the whole
					// stroke lands in one new entry that a single undo removes; the colour picker
					// creates no entry.
					if (!IsPainting && currentTool != PaintTool.ColorPicker)
					{
						Color[] newPaintingHistory = new Color[512 * 512];
						paintingHistory[paintingHistory.Count - 1].CopyTo(newPaintingHistory, 0);
						paintingHistory.Add(newPaintingHistory);
					}

					IsPainting = true;
					switch (currentTool)
					{
						case PaintTool.Brush:
							PaintBrushEraser(false);
							break;
						case PaintTool.Eraser:
							PaintBrushEraser(true);
							break;
						case PaintTool.ColorPicker:
							// Only an exact palette match at the marker pixel changes the colour;
							// any other pixel colour leaves it unchanged.
							if (color.Contains(paintingHistory[paintingHistory.Count - 1][VectorToIndex(IntV(paintMarker))]))
							{
								activeColor = color.IndexOf(paintingHistory[paintingHistory.Count - 1][VectorToIndex(IntV(paintMarker))]);
							}
							break;
						default:
							// Rectangle, Elipse and Line reach this case; the shape is previewed
							// while A is held and written only when A is released.
							IsDrawingShape = true;
							UpdateShape();
							break;
					}

				}
				if (IsPainting && GamePad.GetState(player).IsButtonUp(Buttons.A))
				{
					// Shapes are committed on the frame A is released; shapeRect comes from the
					// marker, which is clamped to 0..511, so the fills stay inside the canvas.
					if (currentTool != PaintTool.ColorPicker && IsDrawingShape)
					{
						switch (currentTool)
						{
							case PaintTool.Rectangle:
								//Rectangle
								for (int y = 0; y < shapeRect.Height; y++)
								{
									for (int x = 0; x < shapeRect.Width; x++)
									{
										paintingHistory[paintingHistory.Count - 1][VectorToIndex(new Vector2(shapeRect.X + x, shapeRect.Y + y))] = color[activeColor];
									}
								}
								break;
							case PaintTool.Elipse:
								//Elipse
								float d = (float)shapeRect.Width / shapeRect.Height;
								for (int y = 0; y < shapeRect.Height; y++)
								{
									for (int x = 0; x < shapeRect.Width; x++)
									{
										float xx = x / d;

										if (Vector2.Distance(new Vector2(shapeRect.Height / 2), new Vector2(xx, y)) <= shapeRect.Height / 2)
										{
											paintingHistory[paintingHistory.Count - 1][VectorToIndex(new Vector2(shapeRect.X + x, shapeRect.Y + y))] = color[activeColor];
										}


									}
								}

								break;
							case PaintTool.Line:
								//line
								for (int y = 0; y < Vector2.Distance(paintMarker, shapeStartingPoint); y++)
								{
									for (float x = -brushsize / 2; x < brushsize / 2; x += 0.4f)
									{
										Vector2 xy = new Vector2(x, y);
										xy = IntV(Vector2.Transform(xy, Matrix.CreateRotationZ(-(float)Math.Atan2((paintMarker - shapeStartingPoint).X, (paintMarker - shapeStartingPoint).Y)))) + shapeStartingPoint;
										if (new Rectangle(0, 0, 512, 512).Contains((int)xy.X, (int)xy.Y))
										{
											paintingHistory[paintingHistory.Count - 1][VectorToIndex(xy)] = color[activeColor];
										}
									}
								}
								break;
						}

						IsDrawingShape = false;
						// Resets the sentinel so the next shape starts fresh at the marker.
						shapeStartingPoint = new Vector2(-1);
					}
					IsPainting = false;
				}

				//undo
				if (!IsPainting && IsButtonDownOnce(Buttons.Back))
				{
					// The first snapshot is never removed, so undo stops at the blank or loaded
					// picture.
					if (paintingHistory.Count > 1)
					{
						paintingHistory.RemoveAt(paintingHistory.Count - 1);
					}
				}
			}

			paintMarkerRotation = -(float)Math.Atan2((paintMarker - previousPaintMarker).X, (paintMarker - previousPaintMarker).Y);
			previousPaintMarker = paintMarker;

			previousGamePadState = GamePad.GetState(player);
		}
		Vector2 IntV(Vector2 vIn)
		{
			return new Vector2((int)vIn.X, (int)vIn.Y);
		}
		/// <summary>
		/// Stamps a brushsize-wide strip from the previous marker to the current one, extending
		/// half a brush past each end. Rows advance by 0.5 px, so after rotation and truncation
		/// fast movements leave no gaps; the eraser writes white, the same colour ClearPainting
		/// fills with.
		/// </summary>
		void PaintBrushEraser(bool IsEraser)
		{
			Color c = IsEraser ? Color.White : color[activeColor];
			float dist = Vector2.Distance(IntV(paintMarker), IntV(previousPaintMarker));
			Vector2 drawpos = Vector2.Zero;
			for (float y = -brushsize / 2; y < dist + brushsize / 2; y += 0.5f)
			{
				for (float x = -brushsize / 2; x < brushsize / 2; x++)
				{
					drawpos = new Vector2(x, y);
					drawpos = IntV(Vector2.Transform(drawpos, Matrix.CreateRotationZ(-(float)Math.Atan2((paintMarker - previousPaintMarker).X, (paintMarker - previousPaintMarker).Y))));
					// Pixels of the rotated strip that fall outside the canvas are skipped.
					if ((new Rectangle(0, 0, 512, 512).Contains((int)(drawpos + previousPaintMarker).X, (int)(drawpos + previousPaintMarker).Y)))
					{
						paintingHistory[paintingHistory.Count - 1][VectorToIndex(IntV(drawpos + previousPaintMarker))] = c;
					}
				}
			}
		}

		/// <summary>
		/// On the first call the truncated marker is stored as the anchor, and the rectangle
		/// includes both corners. For example, anchor (10, 20) and marker (5, 25) give X 5, Y 20,
		/// width 6 and height 6.
		/// </summary>
		void UpdateShape()
		{
			if (shapeStartingPoint == new Vector2(-1))
			{
				shapeStartingPoint = IntV(paintMarker);
			}
			shapeRect = new Rectangle((int)(Math.Min(IntV(shapeStartingPoint).X, IntV(paintMarker).X)),
			(int)(Math.Min(IntV(shapeStartingPoint).Y, IntV(paintMarker).Y)),
			(int)(Math.Max(IntV(shapeStartingPoint).X, IntV(paintMarker).X) - Math.Min(IntV(shapeStartingPoint).X, IntV(paintMarker).X) + 1),
			(int)(Math.Max(IntV(shapeStartingPoint).Y, IntV(paintMarker).Y) - Math.Min(IntV(shapeStartingPoint).Y, IntV(paintMarker).Y) + 1));
		}

		int VectorToIndex(Vector2 v)
		{
			return (int)(v.Y * 512 + v.X);
		}

		/// <summary>
		/// True only on the frame the button goes down; several calls in one Update see the same
		/// result because previousGamePadState changes only at the end.
		/// </summary>
		bool IsButtonDownOnce(Buttons b)
		{
			return (GamePad.GetState(player).IsButtonDown(b) && previousGamePadState.IsButtonUp(b));
		}

		/// <summary>
		/// Sets those parameters that require to be setup every game session.
		/// </summary>
		public void DefaultSettings()
		{
			ClearPainting();
			controlfocus = 0;
			showHelp = false;

			toggleGrid = false;

			paintMarker = new Vector2(512 / 2);
			previousPaintMarker = paintMarker;

			currentTool = PaintTool.Brush;

			activeColor = 0;

			brushsize = 11;

			shapeStartingPoint = new Vector2(-1);
		}

		/// <summary>
		/// Fills the painting with all white pixels.
		/// </summary>
		public void ClearPainting()
		{
			// Replaces the whole undo stack, so clearing cannot be undone.
			paintingHistory = new List<Color[]>();


			Color[] firstPainting = new Color[512 * 512];

			for (int i = 0; i < firstPainting.Length; i++)
			{
				firstPainting[i] = new Color(255, 255, 255);
			}
			paintingHistory.Add(firstPainting);
		}

		/// <summary>
		/// Returns the colorData of the painting.
		/// </summary>
		/// <returns>Painting colorData</returns>
		public Color[] GetPainting()
		{
			// Reads back the texture that Draw last uploaded, so the result matches the top
			// snapshot as of the most recent Draw.
			Color[] colorData = new Color[512 * 512];

			painting.GetData(colorData);

			return colorData;
		}

		/// <summary>
		/// Sets the painting as the given colorData
		/// </summary>
		/// <param name="colorData">The colorData to be set as the painting.</param>
		public void SetPainting(Color[] colorData)
		{
			// Swaps the array in place of the top snapshot without adding an undo entry; Draw
			// passes it to SetData on the 512×512 texture, so it needs 512 * 512 entries.
			paintingHistory[paintingHistory.Count - 1] = colorData;
		}

		public void Draw(SpriteBatch spriteBatch, SpriteFont font, float gameTime)
		{
			// The canvas plus a 4 px black border on each side; the panels are placed around this
			// square.
			int sidelength = 8 + 512;

			spriteBatch.Draw(blankTexture, new Rectangle((viewport.Width - sidelength) / 2, (viewport.Height - sidelength) / 2, sidelength, sidelength), Color.Black);

			painting.SetData(paintingHistory[paintingHistory.Count - 1]);
			spriteBatch.Draw(painting, new Vector2((viewport.Width - 512) / 2, (viewport.Height - 512) / 2), Color.White);

			spriteBatch.Draw(sidepanelLeftTexture, new Vector2((viewport.Width - sidelength) / 2 - sidepanelLeftTexture.Width, (viewport.Height - sidelength) / 2), Color.White);
			// Maps brush size 1..20 onto a 350 px track, with 1 at the bottom and 20 at the top;
			// size 11 sits about 166 px down.
			spriteBatch.Draw(sidepanelLeftSelectorTexture, new Vector2((viewport.Width - sidelength) / 2 - sidepanelLeftTexture.Width, (viewport.Height - sidelength) / 2) + new Vector2(9, 13) + new Vector2(0, 350 - ((brushsize - 1) / (19)) * 350), Color.White);

			spriteBatch.Draw(sidepanelRightTexture, new Vector2((viewport.Width + sidelength) / 2, (viewport.Height - sidelength) / 2), Color.White);
			// Palette entries are 31 px apart on the right panel, and tools are 78 px apart on the
			// bottom panel.
			spriteBatch.Draw(sidepanelRightSelectorTexture, new Vector2((viewport.Width + sidelength) / 2, (viewport.Height - sidelength) / 2) + new Vector2(9, 8) + new Vector2(0, activeColor * 31), Color.White);

			spriteBatch.Draw(bottompanelTexture, new Vector2((viewport.Width - sidelength) / 2, (viewport.Height + sidelength) / 2), Color.White);
			spriteBatch.Draw(bottompanelSelectorTexture, new Vector2((viewport.Width - sidelength) / 2, (viewport.Height + sidelength) / 2) + new Vector2(50 + 78 * (int)currentTool, 4), Color.White);

			//draw grid

			if (toggleGrid)
			{
				// c swings between 0 and 0.5, so the grid's red and blue channels pulse between
				// 0.5 and 1.
				float c = (float)((Math.Sin(gameTime * 10) + 1) / 4);
				spriteBatch.Draw(gridTexture, new Vector2((viewport.Width - 512) / 2, (viewport.Height - 512) / 2), new Color(0.5f + c, 0, 0.5f + c));
			}

			if (IsDrawingShape)
			{
				switch (currentTool)
				{
					case PaintTool.Rectangle:
						spriteBatch.Draw(blankTexture, new Rectangle((viewport.Width - 512) / 2 + shapeRect.X, (viewport.Height - 512) / 2 + shapeRect.Y, shapeRect.Width, shapeRect.Height), color[activeColor]);
						break;
					case PaintTool.Elipse:
						spriteBatch.Draw(shapeElipseTexture, new Rectangle((viewport.Width - 512) / 2 + shapeRect.X, (viewport.Height - 512) / 2 + shapeRect.Y, shapeRect.Width, shapeRect.Height), color[activeColor]);
						break;
					case PaintTool.Line:
						// The preview is centred on the midpoint, stretched to brush width by line
						// length, and turned by the same angle that the commit on release uses.
						spriteBatch.Draw(blankTexture, new Vector2((viewport.Width - 512) / 2, (viewport.Height - 512) / 2) + shapeStartingPoint + ((paintMarker - shapeStartingPoint) / 2), null, color[activeColor], -(float)Math.Atan2((paintMarker - shapeStartingPoint).X, (paintMarker - shapeStartingPoint).Y), new Vector2(0.5f), new Vector2(brushsize, Vector2.Distance(paintMarker, shapeStartingPoint)), SpriteEffects.None, 0);
						break;
				}
			}

			//draw paintMarker
			if (currentTool == PaintTool.Brush || currentTool == PaintTool.Eraser)
			{
				//draw brush
				spriteBatch.Draw(blankTexture, new Vector2((viewport.Width - 512) / 2, (viewport.Height - 512) / 2) + IntV(paintMarker) + new Vector2(1), null, new Color(255 - color[activeColor].R, 255 - color[activeColor].G, 255 - color[activeColor].B), paintMarkerRotation, new Vector2(0.5f), brushsize + 4, SpriteEffects.None, 0);
				spriteBatch.Draw(blankTexture, new Vector2((viewport.Width - 512) / 2, (viewport.Height - 512) / 2) + IntV(paintMarker) + new Vector2(1), null, color[activeColor], paintMarkerRotation, new Vector2(0.5f), brushsize + 2, SpriteEffects.None, 0);
			}
			else if (currentTool == PaintTool.Rectangle || currentTool == PaintTool.Elipse || currentTool == PaintTool.Line)
			{
				spriteBatch.Draw(paintMarkerShapeTexture, new Vector2((viewport.Width - 512) / 2, (viewport.Height - 512) / 2) + IntV(paintMarker), null, color[activeColor], 0, new Vector2(paintMarkerShapeTexture.Width / 2, paintMarkerShapeTexture.Height / 2), 1, SpriteEffects.None, 0);
			}
			else if (currentTool == PaintTool.ColorPicker)
			{
				spriteBatch.Draw(paintMarkerColorPickerTexture, new Vector2((viewport.Width - 512) / 2, (viewport.Height - 512) / 2) + IntV(paintMarker), null, Color.White, 0, new Vector2(paintMarkerColorPickerTexture.Width / 2, paintMarkerColorPickerTexture.Height / 2), 1, SpriteEffects.None, 0);
			}

			if (showHelp)
			{
				spriteBatch.Draw(helpscreenTexture, new Vector2(viewport.Width / 2, viewport.Height / 2), null, Color.White, 0, new Vector2(helpscreenTexture.Width / 2, helpscreenTexture.Height / 2), 1, SpriteEffects.None, 0);
			}
		}

		/// <summary>
		/// Draw and the bottom-panel selector depend on this order: the selector offset is 78 px
		/// times the tool's index, and Update wraps between Brush and ColorPicker.
		/// </summary>
		enum PaintTool
		{
			Brush,
			Eraser,
			Rectangle,
			Elipse,
			Line,
			ColorPicker
		}
	}

}
