/*
 * Extension helpers for WinForms and GDI+ drawing. They read and move a PropertyGrid's splitter by
 * reflection into its non-public grid view, walk every grid item, and append coloured text to a
 * RichTextBox on its UI thread. They also draw rounded rectangles from quarter arcs or pies plus
 * edges, draw outlined text through an OutlineTextSpec, do rectangle, point and colour arithmetic,
 * and restart timers. The RichTextBox helpers rely on the Invoke extension to run each step on the
 * control's thread, and the Rectangle overloads of the rounded shapes derive inclusive corners
 * through X1 and Y1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;


namespace SytaRio.Utilities {
  using static SytaRioCSharpExtensions;


  static class WinFormsExtensions {
    /// <summary>
    /// Calls PropertyGrid's non-public GetPropertyGridView by reflection; if GetMethod finds no
    /// such member it returns null and the Invoke call throws.
    /// </summary>
    static Object GetPropertyGridView(PropertyGrid propertyGrid) {
      return typeof(PropertyGrid).GetMethod("GetPropertyGridView",
        BindingFlags.Instance | BindingFlags.NonPublic).Invoke(propertyGrid, new Object[] { });
    }
  

    public static int GetInternalLabelWidth(this PropertyGrid propertyGrid) {
      Object view = GetPropertyGridView(propertyGrid);

      // Reads the view's non-public InternalLabelWidth property by reflection and unboxes the
      // result to int.
      return (int)view.GetType().GetProperty("InternalLabelWidth",
          BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
    }


    public static void MoveSplitterTo(this PropertyGrid propertyGrid, int xpos) {
      Object view = GetPropertyGridView(propertyGrid);

      // Invokes the view's non-public MoveSplitterTo with xpos as its only argument.
      view.GetType().GetMethod("MoveSplitterTo",
        BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { xpos });
    }


    public static IEnumerable<GridItem> EnumerateAllItems(this PropertyGrid grid) {
      if (grid == null) {
        yield break;
      }

      // Climbs from the selected item to the root, so the whole grid is walked, not just the
      // selected branch.
      GridItem item = grid.SelectedGridItem;

      while (item != null && item.Parent != null) {
        item = item.Parent;
      }

      // With nothing selected, item stays null and the GridItem overload yields nothing.
      foreach (var child in item.EnumerateAllItems()) {
        yield return child;
      }
    }


    public static IEnumerable<GridItem> EnumerateAllItems(this GridItem item) {
      if (item == null) {
        yield break;
      }

      // Pre-order, depth first: each item comes before its children, so a category is followed by
      // all its properties before the next category.
      yield return item;

      foreach (GridItem child in item.GridItems) {
        foreach (GridItem childChild in child.EnumerateAllItems()) {
          yield return childChild;
        }
      }
    }


    public static void AppendText(this RichTextBox box, string text, Color color) {
      if(text == null) {
        return;
      }      

      // Each step is marshalled through the Invoke extension below. An empty selection at the end
      // makes SelectionColor apply to the appended text, and the last step restores ForeColor for
      // text added later.
      box.Invoke(control => control.SelectionStart = box.TextLength);
      box.Invoke(control => control.SelectionLength = 0);
      box.Invoke(control => control.SelectionColor = color);
      box.Invoke(control => control.AppendText(text));
      box.Invoke(control => control.SelectionColor = box.ForeColor);
    }


    public static void AppendLine(this RichTextBox box, string text, Color color) {
      if(text == null) {
        return;
      }

      box.Invoke(control => control.SelectionStart = box.TextLength);
      box.Invoke(control => control.SelectionLength = 0);
      box.Invoke(control => control.SelectionColor = color);
      // Same steps as AppendText, with a newline appended after the text.
      box.Invoke(control => control.AppendText(text + "\n"));
      box.Invoke(control => control.SelectionColor = box.ForeColor);      
    }


    /// <summary>
    /// Draw a rectangle around edge of buffer.
    /// </summary>
    /// <param name="gdi">Buffer to draw to.</param>
    /// <param name="pen">Spec of rectangle pen.</param>
    /// <param name="r">Rectangle to draw.</param>
    public static void DrawRectangleF(this Graphics gdi, Pen pen, RectangleF r) {
      // Graphics has no DrawRectangle overload taking a RectangleF, so the float fields are passed
      // one by one.
      gdi.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
    }


    public static void DrawRoundedRectangle(this Graphics gdi, Pen pen, int x0, int y0, int x1, int y1, int xRadius, int yRadius) {
      // x1 and y1 are inclusive: x0 = 10 and x1 = 19 give width 10.
      int width  = x1 - x0 + 1;
      int height = y1 - y0 + 1;

      // The oval is the bounding box of the corner ellipse. Arcs start at 180 degrees, the left
      // side, and each sweeps 90 degrees clockwise, so each corner gets one quarter.
      Rectangle oval = new Rectangle(x0, y0, xRadius * 2, yRadius * 2);

      gdi.DrawArc(pen, oval, 180f, 90f);

      // Moves the oval so its right edge lands on x1: with x0 = 10, width 10 and oval width 4, X
      // becomes 15 and the box spans 15 to 19.
      oval.Offset(width - oval.Width - 1, 0);

      gdi.DrawArc(pen, oval, 270f, 90f);

      oval.Offset(0, height - oval.Height - 1);

      gdi.DrawArc(pen, oval, 0f, 90f);
        
      oval.Offset(-(width - oval.Width - 1), 0);

      gdi.DrawArc(pen, oval, 90f, 90f);

      // Half the oval's size is the radius, so each edge runs between the ends of two corner arcs.
      gdi.DrawLine(pen, x0, y1 - oval.Height / 2, x0, y0 + oval.Height / 2);
      gdi.DrawLine(pen, x0 + oval.Width / 2, y0, x1 - oval.Width / 2, y0);
      gdi.DrawLine(pen, x1, y0 + oval.Height / 2, x1, y1 - oval.Height / 2);
      gdi.DrawLine(pen, x1 - oval.Width / 2, y1, x0 + oval.Width / 2, y1);
    }


    public static void FillRoundedRectangle(this Graphics gdi, Brush brush, int x0, int y0, int x1, int y1, int xRadius, int yRadius) {
      int width  = x1 - x0 + 1 ;
      int height = y1 - y0 + 1 ;

      Rectangle oval = new Rectangle(x0, y0, xRadius * 2, yRadius * 2);

      // Quarter pies fill the corners; the two rectangles below fill the rest.
      gdi.FillPie(brush, oval, 180f, 90f);

      oval.Offset(width - oval.Width - 1, 0);

      gdi.FillPie(brush, oval, 270f, 90f);

      oval.Offset(0, height - oval.Height - 1);

      gdi.FillPie(brush, oval, 0f, 90f);
        
      oval.Offset(-(width - oval.Width - 1), 0);

      gdi.FillPie(brush, oval, 90f, 90f);

      // A full-width band between the top and bottom radii, then a full-height band between the
      // left and right radii; the two overlap in the middle.
      gdi.FillRectangle(brush, x0, y0 + oval.Height / 2, width, height - oval.Height);
      gdi.FillRectangle(brush, x0 + oval.Width / 2, y0, width - oval.Width, height);
    }


    /// <summary>
    /// Passes the last pixel inside r (X1, Y1), as the inclusive int forms take it.
    /// </summary>
    public static void DrawRoundedRectangle(this Graphics gdi, Pen pen, Rectangle r, int xRadius, int yRadius) {
      gdi.DrawRoundedRectangle(pen, r.Left, r.Top, r.X1(), r.Y1(), xRadius, yRadius);
    }


    public static void FillRoundedRectangle(this Graphics gdi, Brush brush, Rectangle r, int xRadius, int yRadius) {
      gdi.FillRoundedRectangle(brush, r.Left, r.Top, r.X1(), r.Y1(), xRadius, yRadius);
    }


    /// <summary>
    ///  Draw a character string at the specified x-y coordinates, using the specified
    ///  font, pen, and brush.
    /// </summary>
    /// <param name="g">The target graphics object to draw on.</param>
    /// <param name="text">The character string to drawn.</param>
    /// <param name="x">The logical x-coordinate to draw the string at. Since the font
    /// is defined relative to the top-left corner, the complete visual depiction of
    /// the string may not be of the same dimensions</param>
    /// <param name="y">The logical y-coordinate to draw the string at. Same comment
    /// as for the x-coordinate applies.</param>
    /// <param name="spec">The OutlineTextSpec instance containing the font parameters.</param>
    public static void DrawOutlinedText(this Graphics g, String text, float x, float y, OutlineTextSpec spec) {
      // These settings are left on the caller's Graphics after return.
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;

      // The spec's path is reused, so it is cleared first to hold only this text.
      spec.Path.Reset();

      // Font.Size is passed as the em height in the path's units, and (x, y) is the top-left of
      // the layout box.
      spec.Path.AddString(text, spec.Font.FontFamily,
        (int)spec.Font.Style, spec.Font.Size, new PointF(x, y), spec.StrFmt);

      // The outline is drawn before the fill, so the fill covers the inner half of the stroke and
      // only the outer half shows.
      g.DrawPath(spec.OutlinePen, spec.Path);
      g.FillPath(spec.FillBrush, spec.Path);
    }


    /// <summary>
    /// Type argument <typeparamref name="T"/> here is type control.
    /// It is required to be of type <see cref="Control"/>.
    /// This method bounces a method call to the main thread for the controller.
    /// It removes the need for so-called <b>cross-treading checks</b>.
    /// </summary>
    /// <param name="control">The <see cref="conrol"/> is the object being extended.
    /// Thus, this invoke becomes a member of all windows forms controls.</param>
    /// <param name="action">The action is a delegate that takes object of type <see cref="control"/>
    /// as its only argument.</param>
    public static void Invoke<T>(this T control, Action<T> action)
      where T : Control {
      // Off the control's thread, Control.Invoke blocks the caller and re-enters this method on
      // the UI thread. There InvokeRequired is false, so the action runs directly.
      if (control.InvokeRequired) {
        control.Invoke(new Action<T, Action<T>>(Invoke), new Object[] { control, action });
      }
      else {
        action.Invoke(control);
      }
    }


    public static Rectangle SetCentered(this Rectangle r, int cx, int cy, int width, int height) {
      // Integer halving puts an even width's extra pixel right of cx: cx = 10 with width 4 gives X
      // = 8, covering 8 to 11.
      return new Rectangle(cx - width / 2, cy - height / 2, width, height);
    }


    public static PointF Center(this RectangleF r) {
      return new PointF(r.Left + r.Width / 2, r.Top + r.Height / 2);
    }


    public static Point Center(this Rectangle r) {
      return new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
    }


    public static int X1(this Rectangle r) {
      // Last pixel inside, unlike Right, which is one past it: X = 10 and Width = 10 give 19.
      return r.X + r.Width - 1;
    }


    public static int Y1(this Rectangle r) {
      return r.Y + r.Height - 1;
    }


    public static PointF UpperLeft(this RectangleF r) {
      return new PointF(r.Left, r.Top);
    }


    public static PointF UpperRight(this RectangleF r) {
      return new PointF(r.Right - 1, r.Top);
    }


    /// <summary>
    /// The angle is in radians. Rotating (1, 0) about (0, 0) by π/2 gives (0, 1), which turns
    /// clockwise on a y-down screen. pt is a struct copy, so the caller's point changes only if it
    /// stores the result.
    /// </summary>
    public static PointF Rotate(this PointF pt, float cx, float cy, double angle) {
      double sinAngle  = Math.Sin(angle);
      double cosAngle  = Math.Cos(angle);
      double xShifted  = pt.X - cx;
      double yShifted  = pt.Y - cy;
      double xRotated  = (xShifted * cosAngle) - (yShifted * sinAngle);
      double yRotated  = (xShifted * sinAngle) + (yShifted * cosAngle);

      pt.X = (float) (xRotated + cx);
      pt.Y = (float) (yRotated + cy);

      return pt;
    }


    public static PointF Rotate(this PointF pt, PointF center, double angle) {
      return Rotate(pt, center.X, center.Y, angle);
    }    


    /// <summary>
    /// Uses straight-line RGB distance and ignores alpha. An exact match returns at once, a tie
    /// keeps the earlier entry, and an empty table yields Color.Empty.
    /// </summary>
    public static Color NearestColor(this Color color, Color[] table) {
      Color closest = Color.Empty;
      double min    = double.MaxValue;
      double R      = color.R;
      double G      = color.G;
      double B      = color.B;

      foreach (Color entry in table) {
        double distance = (R - entry.R) * (R - entry.R)
                        + (G - entry.G) * (G - entry.G)
                        + (B - entry.B) * (B - entry.B);

        distance = Math.Sqrt(distance);

        if (distance == 0) { return entry; }

        if (distance < min) {
          min = distance;
          closest = entry;
        }
      }

      return closest;
    }


    public static Color FromHdSL(this Color c, 
                                 double     hue, 
                                 double     sat, 
                                 double     lite) {
      // Hue in degrees is scaled to 0–1 for FromHSL. The receiver c is never read; a new colour is
      // built.
      return c.FromHSL(hue / 360.0, sat, lite);
    }


    public static Color FromHSL(this Color  c, 
                                double      hue, 
                                double      sat, 
                                double      lite) {
      double r = 0;
      double g = 0;
      double b = 0;

      // All three inputs are clamped to 0..1 before conversion.
      if (hue < 0) {
        hue = 0;
      }

      if (hue > 1) {
        hue = 1;
      }

      if (sat < 0) {
        sat = 0;
      }

      if (sat > 1) {
        sat = 1;
      }

      if (lite < 0) {
        lite = 0;
      }

      if (lite > 1) {
        lite = 1;
      }

      // Lightness 0 is black, and saturation 0 gives a grey whose three channels equal the
      // lightness.
      if (lite == 0) {
        r = g = b = 0;
      }
      else {
        if (sat == 0) {
          r = g = b = lite;
        }
        else {
          double temp1, temp2;

          // temp1 and temp2 are the upper and lower channel levels: lite 0.5 and sat 1 give temp1
          // = 1 and temp2 = 0.
          if (lite <= 0.5) {
            temp1 = lite * (1.0 + sat);
          }
          else {
            temp1 = lite + sat - lite * sat;
          }

          temp2 = 2 * lite - temp1;

          // Red, green and blue sample the hue a third of a turn apart. Each sample is wrapped
          // into 0..1 and ramped: rising below one sixth, temp1 below one half, falling below two
          // thirds, else temp2. Hue 0 at lite 0.5 and sat 1 gives red 1, green 0, blue 0.
          double[] temp3 = { hue + 1.0 / 3.0, hue, hue - 1.0 / 3.0 };

          double[] clr = new double[3];
          for (int i = 0; i < 3; i++) {
            if (temp3[i] < 0) {
              temp3[i] += 1.0;
            }

            if (temp3[i] > 1) {
              temp3[i] -= 1.0;
            }

            if (6.0 * temp3[i] < 1) {
              clr[i] = temp2 + (temp1 - temp2) * temp3[i] * 6.0;
            }
            else {
              if (2.0 * temp3[i] < 1) {
                clr[i] = temp1;
              }
              else {
                if (3.0 * temp3[i] < 2) {
                  clr[i] = (temp2 + (temp1 - temp2) * ((2.0 / 3.0) - temp3[i]) * 6.0);
                }
                else {
                  clr[i] = temp2;
                }
              }
            }
          }

          r = clr[0];
          g = clr[1];
          b = clr[2];
        }
      }

      // Channels are truncated, not rounded, so 0.999 gives 254; alpha is always 255.
      return Color.FromArgb((int)(255 * r), (int)(255 * g), (int)(255 * b));
    }

    
    /// <summary>
    /// A positive amount brightens and a negative one darkens: amount 0.5 takes lightness 0.4 to
    /// 0.6, and -0.5 takes it to 0.2.
    /// </summary>
    public static Color ChangeLightness(this Color c, double amount) {
      // Only this early return keeps c's alpha; the converted result is opaque.
      if(amount == 0) {
        return c;
      }

      double lightness = c.GetBrightness();

      // The change is relative to the current lightness: 0.4 with amount 0.25 becomes 0.5.
      lightness *= 1+amount;

      // GetHue returns degrees, hence the call to FromHdSL rather than FromHSL.
      return c.FromHdSL(c.GetHue(), c.GetSaturation(), lightness.Clamp(0, 1));    
    }


    public static bool IsSameAs(this Color c, Color other) {
      // Compares ARGB values only, so a named colour matches an unnamed one with the same
      // components, which Color's == does not.
      return c.ToArgb() == other.ToArgb();
    }


    public static void Restart(this System.Windows.Forms.Timer timer, int interval) {
      // Stopping before starting resets the countdown, so the next tick comes one full interval
      // after this call.
      timer.Stop();
      timer.Interval = interval;
      timer.Start();
    }


    public static void Restart(this System.Timers.Timer timer, double interval) {
      // Same stop, set and start sequence for the System.Timers timer.
      timer.Stop();
      timer.Interval = interval;
      timer.Start();
    }
  }
}
