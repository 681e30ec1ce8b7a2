/*
 * Plans vector outlines as lists of segments in local coordinates, then maps each point through a
 * caller's function and emits a PDFium path object. Hides text objects whose combined transform to
 * view is upright by setting their render mode, and it walks form objects recursively with
 * composed matrices to do so. It also records the horizontal gaps between neighbouring runs on a
 * line, and reads native buffers with a size query followed by a fill call. Small records hold
 * runs, rows, glyphs, boxes, text settings and pending object edits.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WindowsPdf.Core.Native;
using PdfSharp.Pdf;
namespace WindowsPdf.Core;

public sealed partial class PdfDocument : IDisposable
{
	/// <summary>
	/// Maps all three control points through MapPoint with the same context, then appends one cubic
	/// segment to a.path.
	/// </summary>
	private static void AddBezierCorners(double x1, double y1, double x2, double y2, double x3, double y3, ref PathContext a)
	{
		var p1 = MapPoint(x1, y1, ref a);
		var p2 = MapPoint(x2, y2, ref a);
		var p3 = MapPoint(x3, y3, ref a);
		Pdfium.FPDFPath_BezierTo(a.path, (float)p1.X, (float)p1.Y, (float)p2.X, (float)p2.Y, (float)p3.X, (float)p3.Y);
	}

	internal static bool IsDifferent(double v, double normal)
	{
		// NaN always counts as different; otherwise the tolerance is 1e-6, so 100.0000005 against
		// 100 is not different.
		return double.IsNaN(v) || Math.Abs(v - normal) > 1e-06;
	}

	/// <summary>
	/// Form objects are entered only below depth 8, so deeper forms are left untouched; a failed
	/// matrix read falls back to identity.
	/// </summary>
	private static void HideRotatedText(nint obj, Affine outer, int depth, ref PageContext a)
	{
		FS_MATRIX matrix;
		var pdfPageObjectKind = (PdfObjectKind)Pdfium.FPDFPageObj_GetType(obj);
		var a2 = ((Pdfium.FPDFPageObj_GetMatrix(obj, out matrix) != 0)
			? new Affine(matrix.a, matrix.b, matrix.c, matrix.d, matrix.e, matrix.f)
			: new Affine(1, 0.0, 0.0, 1, 0.0, 0.0));
		if (pdfPageObjectKind == PdfObjectKind.Form && depth < 8)
		{
			var num = FPDFFormObj_CountObjects(obj);
			for (var i = 0; i < num; i++)
			{
				// The child's matrix is composed with this form's own matrix and then with outer,
				// so nested transforms accumulate.
				HideRotatedText(FPDFFormObj_GetObject(obj, (uint)i), a2.Then(outer), depth + 1, ref a);
			}
		}
		else if (pdfPageObjectKind == PdfObjectKind.Text)
		{
			var view = a2.Then(outer).Then(a.toView);
			// The square root of the absolute determinant gives the overall scale, so the
			// thresholds below hold at any size. For example, A=12, B=0, C=0, D=-12 gives 12 and
			// passes the test.
			var num2 = Math.Sqrt(Math.Abs(view.A * view.D - view.B * view.C));
			if (Math.Abs(view.B) < 0.001 * num2 && Math.Abs(view.C) < 0.5 * num2 && view.A > 0 && view.D < 0)
			{
				// Render mode 3 is the PDF mode that draws no fill and no stroke, which hides the
				// glyphs.
				Pdfium.FPDFTextObj_SetTextRenderMode(obj, 3);
			}
		}
	}

	private static void RecordLineGaps(ref LineState a)
	{
		// Sorting by left edge lets each gap be measured against the run just before it;
		// overlapping runs give negative gaps, which are skipped.
		a.line.Sort((Run x, Run y) => x.View.X.CompareTo(y.View.X));
		for (var i = 1; i < a.line.Count; i++)
		{
			var gap = a.line[i].View.X - a.line[i - 1].View.Right;
			// Only gaps under 2.5 times the previous run's size count: at size 10, a gap of 3 is
			// kept and a gap of 30 is dropped.
			if (gap > 0 && gap < a.line[i - 1].Size * 2.5)
			{
				a.gaps.Add(gap);
			}
		}
		// Clearing lets the same state collect the next line.
		a.line.Clear();
	}

	internal static byte[] ReadBuffer(Func<byte[]?, CULong, CULong> read)
	{
		// The first call passes no buffer and a length of zero, and its result is taken as the
		// size needed.
		long value = (long)read(null, new CULong(0u)).Value;
		// Sizes of zero or less, or above 1,000,000, yield an empty array and no second call.
		if (value <= 0 || value > 1000000)
		{
			return [];
		}

		var array = new byte[value];
		// The return value of the fill call is ignored.
		read(array, new CULong((uint)value));
		return array;
	}
	private sealed class FoundElement
	{
		public required string Id;

		public ElementProps Props;

		public readonly List<int> Indices;

		public FoundElement()
		{
			Indices = [];
		}
	}

	private sealed class PathPlan
	{
		private readonly List<(char Kind, double[] A)> _segs = [];

		public void Move(double x, double y)
		{
			_segs.Add(('M', [x, y]));
		}

		public void Line(double x, double y)
		{
			_segs.Add(('L', [x, y]));
		}

		public void Curve(double x1, double y1, double x2, double y2, double x3, double y3)
		{
			_segs.Add(('C', [x1, y1, x2, y2, x3, y3]));
		}

		public void Close()
		{
			_segs.Add(('Z', []));
		}

		/// <summary>
		/// Needs at least one segment; the first one only supplies the start point of the new path.
		/// </summary>
		public nint Build(Func<double, double, PointD> map)
		{
			var p = map(_segs[0].A[0], _segs[0].A[1]);
			var path = Pdfium.FPDFPageObj_CreateNewPath((float)p.X, (float)p.Y);
			foreach (var (kind, segmentData) in _segs.Skip(1))
			{
				switch (kind)
				{
					case 'L':
						var p2 = map(segmentData[0], segmentData[1]);
						Pdfium.FPDFPath_LineTo(path, (float)p2.X, (float)p2.Y);
						break;
					case 'C':
						var p3 = map(segmentData[0], segmentData[1]);
						var p4 = map(segmentData[2], segmentData[3]);
						var p5 = map(segmentData[4], segmentData[5]);
						Pdfium.FPDFPath_BezierTo(path, (float)p3.X, (float)p3.Y, (float)p4.X, (float)p4.Y, (float)p5.X, (float)p5.Y);
						break;
					case 'Z':
						Pdfium.FPDFPath_Close(path);
						break;
				}
			}

			return path;
		}

		public static PathPlan RoundRect(double hw, double hh, double radius)
		{
			var pathPlan = new PathPlan();
			// hw and hh must not be negative, because Math.Clamp throws when its upper bound falls
			// below zero.
			var num = Math.Clamp(radius, 0.0, Math.Min(hw, hh));
			// 0.5522847498 is the usual factor for drawing a quarter circle as one cubic Bézier;
			// with hw=50, hh=20 and radius 30, the radius clamps to 20 and the handle becomes
			// about 11.05.
			var num2 = 0.5522847498 * num;
			// A radius under 0.05 gives a plain rectangle.
			if (num < 0.05)
			{
				pathPlan.Move(0.0 - hw, 0.0 - hh);
				pathPlan.Line(hw, 0.0 - hh);
				pathPlan.Line(hw, hh);
				pathPlan.Line(0.0 - hw, hh);
				pathPlan.Close();
				return pathPlan;
			}

			pathPlan.Move(0.0 - hw + num, 0.0 - hh);
			pathPlan.Line(hw - num, 0.0 - hh);
			pathPlan.Curve(hw - num + num2, 0.0 - hh, hw, 0.0 - hh + num - num2, hw, 0.0 - hh + num);
			pathPlan.Line(hw, hh - num);
			pathPlan.Curve(hw, hh - num + num2, hw - num + num2, hh, hw - num, hh);
			pathPlan.Line(0.0 - hw + num, hh);
			pathPlan.Curve(0.0 - hw + num - num2, hh, 0.0 - hw, hh - num + num2, 0.0 - hw, hh - num);
			pathPlan.Line(0.0 - hw, 0.0 - hh + num);
			pathPlan.Curve(0.0 - hw, 0.0 - hh + num - num2, 0.0 - hw + num - num2, 0.0 - hh, 0.0 - hw + num, 0.0 - hh);
			pathPlan.Close();
			return pathPlan;
		}

		public static PathPlan Ellipse(double rx, double ry)
		{
			var pathPlan = new PathPlan();
			// Four quarter arcs run from (rx,0) through (0,ry), (-rx,0) and (0,-ry), centred on
			// the origin.
			pathPlan.Move(rx, 0.0);
			pathPlan.Curve(rx, 0.5522847498 * ry, 0.5522847498 * rx, ry, 0.0, ry);
			pathPlan.Curve(-0.5522847498 * rx, ry, 0.0 - rx, 0.5522847498 * ry, 0.0 - rx, 0.0);
			pathPlan.Curve(0.0 - rx, -0.5522847498 * ry, -0.5522847498 * rx, 0.0 - ry, 0.0, 0.0 - ry);
			pathPlan.Curve(0.5522847498 * rx, 0.0 - ry, rx, -0.5522847498 * ry, rx, 0.0);
			pathPlan.Close();
			return pathPlan;
		}
	}

	private readonly record struct TextLine(string Text, float Size, double Width, double Height);

	private readonly record struct Glyph(string Text, double Left, double Right, bool IsSpace, double InkLeft, double InkRight);

	private sealed record Settings(
		double CharSpacing,
		double WordSpacing,
		double HorizontalScale,
		double Rise,
		double[] Ctm,
		bool Clipped)
	{
		/// <summary>
		/// Zero spacings and rise, a horizontal scale of 100, an identity CTM and no clipping.
		/// </summary>
		public static readonly Settings Default = new Settings(0.0, 0.0, 100.0, 0.0, [1.0, 0.0, 0.0, 1.0, 0.0, 0.0], false);
	}

	private sealed class Run
	{
		public string Text = Messages.Messages.S();

		public int Index;

		/// <summary>
		/// FirstChar and LastChar hold -1 until they are assigned.
		/// </summary>
		public int FirstChar = -1;

		public int LastChar = -1;

		public nint Handle;

		public nint Font;

		public RectD View;

		public float Size;

		public float SizeParam;

		public FS_MATRIX Matrix;

		public uint Red;

		public uint Green;

		public uint Blue;

		public uint Alpha;

		public int Mode;

		public bool Upright;

		public double OriginX;

		public double OriginY;

		public string? PageText;

		public List<Glyph>? Glyphs;
	}

	private sealed class Row
	{
		public List<Run> Runs = [];

		public RectD View;

		/// <summary>
		/// Throws if Runs is empty.
		/// </summary>
		public Run First => Runs[0];

		/// <summary>
		/// Takes the size of the run with the longest text, not the largest size.
		/// </summary>
		public float Size => Runs.MaxBy(r => r.Text.Length)!.Size;
	}

	private readonly record struct Box(double Left, double Bottom, double Right, double Top)
	{
		public double Area => Math.Max(0.0, Right - Left) * Math.Max(0.0, Top - Bottom);

		public bool Intersects(Box o)
		{
			// The comparisons are strict, so boxes that only share an edge do not intersect.
			if (Left < o.Right && Right > o.Left && Bottom < o.Top)
			{
				return Top > o.Bottom;
			}

			return false;
		}

		public bool Inside(Box o)
		{
			// Each edge may stick out by up to 0.5 and still count as inside.
			if (Left >= o.Left - 0.5 && Right <= o.Right + 0.5 && Bottom >= o.Bottom - 0.5)
			{
				return Top <= o.Top + 0.5;
			}

			return false;
		}

		public double Overlap(Box o)
		{
			// Gives the area of the intersection; (0,0,10,10) against (5,5,20,20) gives 25, and
			// disjoint boxes give 0.
			return Math.Max(0.0, Math.Min(Right, o.Right) - Math.Max(Left, o.Left)) * Math.Max(0.0, Math.Min(Top, o.Top) - Math.Max(Bottom, o.Bottom));
		}
	}

	private sealed class CharInfo
	{
		public uint Unicode;

		public double OriginX;

		public double OriginY;

		public bool Redact;
	}

	private sealed partial record Pending(
		nint Handle,
		bool Remove,
		Affine Transform,
		Rgba? Fill,
		nint ReplaceWith = 0);
}
