/*
 * Holds two cards. StartCard offers test lengths of 180, 60 and 300 seconds and a sample-result
 * link, and reports clicks through its callbacks. Its heading, body, chips and note are painted
 * directly on the card, and the buttons flow in wrapping rows beneath them. Place computes that
 * flow; MeasureHeight, LayoutChildren and PaintContent each call it with the same width, so
 * height, button positions and note position agree. TestChartCard plots parallel arrays of times
 * against speed, CPU temperature and GPU temperature on one 0–120 scale, over a time axis spanning
 * the test length, with an optional marker line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.CoolCheck
{
	// Welcome card
	// -------------------------------------------------------------------------

	internal sealed class StartCard : CardBase
	{
		private readonly FlatButton main;
		private readonly FlatButton one;
		private readonly FlatButton five;
		private readonly FlatButton sample;

		private string heading, body, note;
		private readonly List<KeyValuePair<string, Tone>> chips = new List<KeyValuePair<string, Tone>>();
		/// <summary>
		/// Starts true, so before the first Set the sample link is part of the button flow.
		/// </summary>
		private bool showSample = true;

		private static readonly Color SkySoft = Color.FromArgb(228, 245, 252);

		public StartCard(Theme t) : base(t)
		{
			Accent = Palette.Sky;

			main = new FlatButton(t, "Start 3-minute test", ButtonKind.Primary, "\uE768");
			one = new FlatButton(t, "1 minute", ButtonKind.Secondary, null);
			five = new FlatButton(t, "5 minutes", ButtonKind.Secondary, null);
			sample = new FlatButton(t, "See a sample result", ButtonKind.Link, null);

			foreach (FlatButton b in new[] { main, one, five, sample })
				AddButton(b);

			// Each button passes the length its label names in seconds; the main button passes
			// 180.
			main.Click += delegate { Fire(180); };
			one.Click += delegate { Fire(60); };
			five.Click += delegate { Fire(300); };
			sample.Click += delegate { if (SampleRequested != null) SampleRequested(); };
		}

		public Action<int> StartRequested { get; set; }
		public Action SampleRequested { get; set; }

		/// <summary>
		/// With no subscriber, a click does nothing.
		/// </summary>
		private void Fire(int seconds) { if (StartRequested != null) StartRequested(seconds); }

		/// <summary>
		/// Null chips leave the chip list empty, and an empty sampleText keeps the link's current
		/// label. Layout reruns because the text height moves the top of the button rows.
		/// </summary>
		public void Set(string newHeading, string newBody, string newNote, IEnumerable<KeyValuePair<string, Tone>> newChips, bool withSample, string sampleText)
		{
			heading = newHeading;
			body = newBody;
			note = newNote;
			chips.Clear();
			if (newChips != null) chips.AddRange(newChips);
			showSample = withSample;
			sample.Visible = withSample;
			if (!string.IsNullOrEmpty(sampleText)) sample.SetText(sampleText);
			LayoutChildren();
			Invalidate();
		}

		// the buttons flow after the text, wrapping as needed
		// -------------------------------------------------------------

		private IEnumerable<FlatButton> Flow
		{
			get
			{
				yield return main;
				yield return one;
				yield return five;
				if (showSample) yield return sample;
			}
		}

		private int IconBox { get { return T.S(44); } }
		private int TextLeft { get { return Pad + T.S(10) + IconBox + T.S(16); } }
		/// <summary>
		/// Text is kept at least 120 scaled pixels wide even on a narrow card, so it can then run
		/// past the right padding.
		/// </summary>
		private int TextWidth(int width) { return Math.Max(T.S(120), width - TextLeft - Pad); }

		/// <summary>
		/// Returns the bottom of the last button row. A null where only measures. A button wraps
		/// only if it is not first in its row, so an over-wide first button overflows instead. For
		/// example, with 300 px available, a 180 px main button and a 90 px second one share a row
		/// (188 + 90 ≤ 300), while a 100 px third one would start a new row 44 px lower.
		/// </summary>
		private int Place(int width, int top, Dictionary<FlatButton, Point> where)
		{
			int left = TextLeft;
			int right = TextLeft + TextWidth(width);

			int x = left;
			int y = top;
			int rowHeight = 0;
			int gap = T.S(8);

			foreach (FlatButton b in Flow)
			{
				Size size = b.PreferredButtonSize();
				// The sample link keeps an extra 10 px gap only when it stays on the same row;
				// once wrapped, it starts flush at the left edge.
				int extra = b == sample ? T.S(10) : 0;

				if (x > left && x + extra + size.Width > right)
				{
					x = left;
					y += rowHeight + gap;
					rowHeight = 0;
					extra = 0;
				}

				if (where != null)
					where[b] = new Point(x + extra, y + (T.S(36) - size.Height) / 2);

				x += extra + size.Width + gap;
				rowHeight = Math.Max(rowHeight, T.S(36));
			}

			return y + rowHeight;
		}

		// the text block above the buttons
		// -------------------------------------------------------------

		private int TextBlockHeight(int width)
		{
			int tw = TextWidth(width);
			int height = Ui.Measure("Ag", T.CardTitle).Height + T.S(6) + Ui.WrappedHeight(body, T.Body, tw);
			if (chips.Count > 0) height += T.S(12) + Ui.ChipHeight(T);
			return height;
		}

		public override int MeasureHeight(int width)
		{
			int below = Pad + TextBlockHeight(width) + T.S(16);
			below = Place(width, below, null);
			if (!string.IsNullOrEmpty(note)) below += T.S(10) + Ui.WrappedHeight(note, T.Small, TextWidth(width));
			// The card is never shorter than the padded icon circle.
			return Math.Max(below + Pad, Pad * 2 + IconBox);
		}

		protected override void LayoutChildren()
		{
			// Layout calls that arrive before the constructor has created the buttons are ignored.
			if (main == null) return;

			var where = new Dictionary<FlatButton, Point>();
			Place(Width, Pad + TextBlockHeight(Width) + T.S(16), where);

			// All four buttons get the theme, but a hidden sample link has no entry in where, so
			// its location stays unchanged.
			foreach (FlatButton b in new[] { main, one, five, sample })
			{
				b.SetTheme(T);
				// the card paints its own background: buttons sit on it
				b.BackColor = Surface;

				Point at;
				if (where.TryGetValue(b, out at)) b.Location = at;
			}
		}

		protected override void PaintContent(Graphics g)
		{
			// icon
			float cx = Pad + T.F(10) + IconBox / 2f;
			float cy = Pad + IconBox / 2f;

			Ui.Dot(g, SkySoft, cx, cy, IconBox / 2f);
			if (T.IconsLarge != null)
			{
				Size s = Ui.Measure("\uE9CA", T.IconsLarge);
				Ui.TextAt(g, "\uE9CA", T.IconsLarge, Palette.Sky, (int)(cx - s.Width / 2f), (int)(cy - s.Height / 2f + T.F(1)));
			}

			int left = TextLeft;
			int width = TextWidth(Width);

			int y = Pad - T.S(2);

			Ui.TextFit(g, heading, T.CardTitle, Palette.Text, left, y, width);
			y += Ui.Measure("Ag", T.CardTitle).Height + T.S(6);

			int bodyH = Ui.WrappedHeight(body, T.Body, width);
			Ui.Wrapped(g, body, T.Body, Palette.Muted, new Rectangle(left, y, width, bodyH));
			y += bodyH;

			if (chips.Count > 0)
			{
				y += T.S(12);
				int x = left;
				foreach (var c in chips)
				{
					int cw = Ui.ChipWidth(T, c.Key);
					// Chips that would pass the right edge are dropped rather than wrapped. The
					// first chip is always drawn, matching the single chip row reserved in
					// TextBlockHeight.
					if (x + cw > left + width && x > left) break;
					x += Ui.Chip(g, T, c.Key, c.Value, x, y) + T.S(6);
				}
			}

			// the note sits below the buttons
			if (!string.IsNullOrEmpty(note))
			{
				// Recomputes the bottom of the buttons exactly as MeasureHeight does, so the note
				// lands inside the measured height.
				int below = Place(Width, Pad + TextBlockHeight(Width) + T.S(16), null) + T.S(10);
				int noteH = Ui.WrappedHeight(note, T.Small, width);
				Ui.Wrapped(g, note, T.Small, Palette.Muted, new Rectangle(left, below, width, noteH));
			}
		}
	}

	// The chart of a test, live or over
	// -----------------------------------------------------------------------------

	internal sealed class TestChartCard : CardBase
	{
		/// <summary>
		/// One vertical scale serves speed percent and degrees alike; values above 120 are clamped
		/// to the top edge.
		/// </summary>
		private const double YTop = 120;

		private double[] times = new double[0];
		private double[] speed = new double[0];
		private double[] temps = new double[0];
		private double[] gpus = new double[0];
		private double total = 180;
		private bool withTemp = true;
		private double? marker;
		private string markerText;

		public TestChartCard(Theme t, string title) : base(t)
		{
			Title = title;
			Span = 12;
			MaxPlotHeight = 300;
		}

		public string EmptyText { get; set; }
		public int MaxPlotHeight { get; set; }

		public void SetData(double[] t, double[] speedPct, double[] tempC, double[] gpuC,
			double totalSeconds, bool showTemp, double? markerAt, string markerLabel)
		{
			times = t ?? new double[0];
			speed = speedPct ?? new double[0];
			temps = tempC ?? new double[0];
			gpus = gpuC ?? new double[0];
			// The axis spans at least 10 seconds, which keeps X from dividing by zero or a tiny
			// span.
			total = Math.Max(10, totalSeconds);
			withTemp = showTemp;
			marker = markerAt;
			markerText = markerLabel;
			Invalidate();
		}

		private int LegendHeight { get { return T.S(30); } }

		public override int MeasureHeight(int width)
		{
			// The plot takes 27% of the width, limited to the range between min(190,
			// MaxPlotHeight) and MaxPlotHeight, both scaled. At scale 1 and an 800 px width, that
			// gives 216.
			int plot = Math.Max(T.S(Math.Min(190, MaxPlotHeight)), Math.Min(T.S(MaxPlotHeight), (int)(width * 0.27)));
			return Pad + TitleHeight + plot + Ui.Measure("A", T.Small).Height + T.S(10) + LegendHeight + Pad;
		}

		protected override void PaintContent(Graphics g)
		{
			Rectangle r = ContentRect;
			int axis = Ui.Measure("A", T.Small).Height + T.S(8);
			int leftPad = Ui.Measure("120", T.Small).Width;

			Rectangle plot = new Rectangle(
				r.Left + leftPad + T.S(10), r.Top + T.S(8),
				Math.Max(10, r.Width - leftPad - T.S(16)),
				Math.Max(10, r.Height - LegendHeight - axis - T.S(8)));

			Func<double, float> Y = v => plot.Bottom - (float)(Math.Max(0, Math.Min(YTop, v)) / YTop * plot.Height);
			Func<double, float> X = s => plot.Left + (float)(Math.Max(0, Math.Min(total, s)) / total * plot.Width);

			using (var grid = new Pen(Palette.Track, 1))
				for (int v = 0; v <= YTop; v += 20)
				{
					float y = Y(v);
					g.DrawLine(grid, plot.Left, y, plot.Right, y);
					string label = v.ToString();
					Size ls = Ui.Measure(label, T.Small);
					Ui.TextAt(g, label, T.Small, Palette.Faint, plot.Left - T.S(8) - ls.Width, (int)(y - ls.Height / 2f));
				}

			int minGap = Ui.Measure("10:00", T.Small).Width + T.S(22);
			int[] steps = { 5, 10, 15, 20, 30, 60, 120, 300 };
			// Picks the smallest step whose label spacing fits a label plus 22 px. With a 600 px
			// plot, 180 s and a 60 px minGap, steps of 5, 10 and 15 give 17, 33 and 50 px, so 20 s
			// (67 px) is chosen. If none fits, the step is 300.
			int step = steps.FirstOrDefault(st => plot.Width * st / total >= minGap);
			if (step == 0) step = 300;
			// The 0.01 tolerance keeps the final tick when total is an exact multiple of the step.
			for (int s = 0; s <= total + 0.01; s += step)
			{
				string label = Fx.Clock(s);
				Size ls = Ui.Measure(label, T.Small);
				int x = (int)(X(s) - ls.Width / 2f);
				// End labels are shifted inward so they stay within the plot's width.
				x = Math.Max(plot.Left - T.S(4), Math.Min(plot.Right - ls.Width, x));
				Ui.TextAt(g, label, T.Small, Palette.Faint, x, plot.Bottom + T.S(6));
			}

			if (withTemp)
			{
				float limitY = Y(Analyzer.HotC);
				using (var pen = new Pen(Color.FromArgb(150, Palette.Red), T.F(1.2)))
				{
					pen.DashStyle = DashStyle.Dash;
					g.DrawLine(pen, plot.Left, limitY, plot.Right, limitY);
				}
				string lt = "95 °C";
				Size lts = Ui.Measure(lt, T.Small);
				Ui.TextAt(g, lt, T.Small, Palette.Ink(Tone.Bad), plot.Right - lts.Width - T.S(4), (int)(limitY - lts.Height - T.F(2)));
			}

			if (marker != null)
			{
				float mx = X(marker.Value);
				using (var pen = new Pen(Palette.Amber, T.F(1.3)))
				{
					pen.DashStyle = DashStyle.Dash;
					g.DrawLine(pen, mx, plot.Top, mx, plot.Bottom);
				}
				if (!string.IsNullOrEmpty(markerText))
				{
					Size ms = Ui.Measure(markerText, T.SmallBold);
					// The tag sits to the right of the marker unless it would pass the plot's
					// right edge, in which case it flips to the left.
					int tagLeft = mx + T.S(6) + ms.Width <= plot.Right
						? (int)mx + T.S(6) : (int)mx - T.S(6) - ms.Width;
					RectangleF tag = new RectangleF(tagLeft - T.F(5), plot.Top + T.F(2), ms.Width + T.F(10), ms.Height + T.F(4));
					Ui.Fill(g, Palette.AmberSoft, tag, T.F(4));
					Ui.TextAt(g, markerText, T.SmallBold, Palette.Ink(Tone.Warn), tagLeft, plot.Top + T.S(4));
				}
			}

			// with no readings yet the chart says it is waiting
			bool any = times.Length > 0
				&& (speed.Any(Sample.Valid) || temps.Any(Sample.Valid));
			if (!any)
			{
				Ui.TextCentered(g, EmptyText ?? "Waiting for the first readings…", T.Body, Palette.Muted,
					plot.Left, plot.Top + plot.Height / 2 - T.S(10), plot.Width);
			}
			else
			{
				// GPU is drawn first and speed last, so the speed line stays on top.
				if (HasGpu) Series(g, gpus, Palette.Amber, X, Y, 1.6);
				if (withTemp) Series(g, temps, Palette.Red, X, Y, 2.2);
				Series(g, speed, Palette.Indigo, X, Y, 2.2);
			}

			int lx = plot.Left, ly = r.Bottom - LegendHeight + T.S(10);
			Legend(g, ref lx, ly, Palette.Indigo, "Speed, % of the start speed");
			if (withTemp)
				Legend(g, ref lx, ly, Palette.Red, "CPU temperature, °C");
			if (HasGpu)
				Legend(g, ref lx, ly, Palette.Amber, "GPU temperature, °C");
		}

		private bool HasGpu { get { return gpus.Any(Sample.Valid); } }

		private void Legend(Graphics g, ref int x, int y, Color color, string text)
		{
			Ui.Fill(g, color, new RectangleF(x, y + T.F(5), T.F(14), T.F(4)), T.F(2));
			Ui.TextAt(g, text, T.Small, Palette.Muted, x + T.S(20), y);
			// Legend entries advance along a single line and never wrap.
			x += T.S(20) + Ui.Measure(text, T.Small).Width + T.S(22);
		}

		/// <summary>
		/// Pairs values with times by index, up to the shorter array. Invalid values split the line
		/// into runs: a run of one point becomes a small dot, and the last valid point gets a
		/// white-ringed marker.
		/// </summary>
		private void Series(Graphics g, double[] values, Color color, Func<double, float> X, Func<double, float> Y, double width)
		{
			int n = Math.Min(values.Length, times.Length);
			PointF? lastDot = null;
			using (var pen = new Pen(color, T.F(width)))
			{
				pen.LineJoin = LineJoin.Round;
				var run = new List<PointF>();
				// The extra pass at i == n flushes the final run; the short-circuit in the gap
				// test keeps values[n] from being read.
				for (int i = 0; i <= n; i++)
				{
					bool gap = i == n || !Sample.Valid(values[i]);
					if (!gap)
					{
						var point = new PointF(X(times[i]), Y(values[i]));
						run.Add(point);
						lastDot = point;
					}
					if (!gap) continue;

					if (run.Count >= 2) g.DrawLines(pen, run.ToArray());
					else if (run.Count == 1) Ui.Dot(g, color, run[0].X, run[0].Y, T.F(2.5));
					run.Clear();
				}
			}
			if (lastDot != null)
			{
				Ui.Dot(g, Color.White, lastDot.Value.X, lastDot.Value.Y, T.F(5));
				Ui.Dot(g, color, lastDot.Value.X, lastDot.Value.Y, T.F(3.5));
			}
		}
	}
}
