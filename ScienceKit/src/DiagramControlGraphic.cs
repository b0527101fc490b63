/*
 * Draws the same diagram directly onto a Graphics supplied by the caller. Start(Graphics) takes
 * its size from the clip bounds and fills no background; parameterless Start throws, and Finish
 * does nothing.
 */
using System;
using System.Drawing;

namespace ScienceKit
{
	public class DiagramControlGraphic: DiagramControl
	{
		public override void Start()
		{
			throw new NotSupportedException();
		}

		public void Start(Graphics graphics)
		{
			bmWidth = (int)graphics.ClipBounds.Width;
			bmHeight = (int)graphics.ClipBounds.Height;
			gr = graphics;

			labelsCount = 0;
			SetCoordTransformation();
		}

		public override void Finish()
		{
		}

	}
}
