/*
 * Converts a number to an RGB color by scaling it into the range from Minimum to Maximum. Calc
 * writes the three components into fields, and GetColor or GetColorAsInt then rounds them into
 * their result. The setters keep minimum below maximum and recompute the cached width used by
 * every scaling step.
 */
using System;
using System.Drawing;


namespace ScienceKit
{
	/// <summary>
	/// Maps a value between Minimum and Maximum to a color.
	/// Values at or below Minimum are black, values at or above Maximum are white.
	/// </summary>
	public class ColorScale
	{
		ColorScaleType type = ColorScaleType.AllColors;
        double minimum = 0.0;
		double maximum = 1.0;
		/// <summary>
		/// Kept equal to maximum - minimum and positive by both setters, so Calc never divides by
		/// zero.
		/// </summary>
		double interval = 1.0;
		double red;
		double green;
		double blue;

		/// <summary>
		/// Scratch values for the AllColors scale: c is the band position and f the fraction within
		/// the band.
		/// </summary>
		double c, f;

		public ColorScaleType Type { get { return type; } set { type = value; } }

		public double Minimum
		{
			get { return minimum; }
			set
			{
				minimum = value;
				// Raising Minimum past Maximum moves Maximum up: with maximum 1, setting Minimum
				// to 3 gives maximum 4 and interval 1.
				if (minimum >= maximum)
					maximum = minimum + 1;
				interval = maximum - minimum;
			}
		}
		public double Maximum
		{
			get { return maximum; }
			set
			{
				maximum = value;
				if (minimum >= maximum)
					minimum = maximum - 1;
				interval = maximum - minimum;				
			}
		}
		
		public int GetColorAsInt(double value)
		{
			Calc(value);
			// Packs the rounded components as 0xRRGGBB: red 255, green 128, blue 0 gives 16744448.
			return 65536*(int) (red + 0.5) + 256*(int) (green + 0.5) + (int) (blue + 0.5);
		}
		
		public System.Drawing.Color GetColor(double value)
		{
			Calc (value);
			return System.Drawing.Color.FromArgb ((int)(red + 0.5), (int)(green + 0.5), (int)(blue + 0.5));
		}
		
		protected void Calc(double value)
		{
			int i;
			
			if (value <= minimum) {
				red = 0;
				green = 0;
				blue = 0;
				return;
			} 
			if (value >= maximum) {
				red = 255;
				green = 255;
				blue = 255;
				return;
			}
		
			switch (type) {
			case ColorScaleType.AllColors:
				// Splits the range into five bands whose ends match, running black, blue, green,
				// yellow, red, white; for range 0..1 and value 0.5, c = 2.5 gives band 2 with f =
				// 0.5, so red 127.5, green 227.5, blue 0.
				c = (value - minimum) / interval * 5;
				f = c % 1;
				i = (int) c;
				switch (i) {
				case 5:
					red = 255;
					green = 255;
					blue = 255;
					break;
				case 4:
					red = 255;
					green = f * 255;
					blue = f * 255;
					break;
				case 3:
					red = 255;
					green = (1-f) * 255;
					blue = 0;
					break;
				case 2:
					red = f * 255;
					green = 200 + f * 55;
					blue = 0;
					break;
				case 1:
					red = 0;
					green = f * 200;
					blue = (1-f) * 255;
					break;
				default: // i = 0:
					red = 0;
					green = 0;
					blue = f*255;
					break;
				}
				break;
			case ColorScaleType.BlueGreenRed:
				// i covers 0 to about 510: blue fades into green over the first half, then green
				// into red; for range 0..1, value 0.75 gives i = 382, red 127, green 128.
				i = (int) (((value - minimum) / interval) * 255 * 2);
                if (i < 256)
                {
                    red = 0;
                    green = i;
                    blue = 255 - i;
                }
                else
                {
                    red = i - 255;
                    green = 510 - i;
                    blue = 0;
                }
                break;
			default: // ColorScaleType.BlackWhite
				// Linear gray, for example 127.5 at mid-range, which GetColor rounds to 128.
				red = (value - minimum) * 255/interval;
				green = red;
				blue = red;
				break;
			}
		}
	}
}
