/*
 * Bundles a font with the pen, brush, reusable graphics path and string format needed to draw
 * outlined text. Dispose frees the format, path, pen and brush but not the font, which the caller
 * passed in.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SytaRio.Utilities {
  class OutlineTextSpec : IDisposable {


    internal OutlineTextSpec(Font font,
                             Color outlineColor,
                             Color fillColor,
                             float outlineWidth = 0.0f) {
      Font = font;

      // A width of zero or less falls back to a tenth of the font size, so a 20-point font gets a
      // 2.0 outline.
      OutlinePen = new Pen(outlineColor, 
        outlineWidth > 0.0f ? outlineWidth : font.Size / 10.0f);

      OutlinePen.LineJoin = LineJoin.Round;
      FillBrush = new SolidBrush(fillColor);
    }


    internal Font Font {
      get;
      private set;
    }


    internal Pen OutlinePen {
      get;
      private set;
    }


    internal Brush FillBrush {
      get;
      private set;
    }


    internal GraphicsPath Path {
      get;
      private set;
    } = new GraphicsPath();


    internal StringFormat StrFmt {
      get;
      private set;
    } = new StringFormat();


    public void Dispose() {
      StrFmt.Dispose();
      Path.Dispose();
      OutlinePen.Dispose();
      FillBrush.Dispose();
    }
  }
}
