using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Deck.Direct;

/// <summary>A small indeterminate progress indicator: a rotating arc in the accent color over a faint track. Falls back
/// to a gray arc without the theme's accent color. It turns only while visible.</summary>
internal sealed class Spinner : FrameworkElement {
	private const double Thickness = 2.0;
	private readonly RotateTransform _rotation = new();
	private readonly Pen _arc, _track;

	public Spinner(double size = 16) {
		Width = Height = size;
		var accent = Application.Current?.TryFindResource("AccentFillColorDefaultBrush") as Brush ?? Brushes.Gray;
		// Cloned so that freezing the pen does not freeze or alter the shared theme brush.
		_arc = new Pen(accent.CloneCurrentValue(), Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
		_arc.Freeze();
		_track = new Pen(new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)), Thickness); _track.Freeze();
		RenderTransform = _rotation; RenderTransformOrigin = new Point(0.5, 0.5);
		// A null animation removes it, so a hidden spinner stops. One turn takes 0.9 seconds.
		IsVisibleChanged += (_, _) => _rotation.BeginAnimation(RotateTransform.AngleProperty,
			IsVisible ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever } : null);
	}

	protected override void OnRender(DrawingContext context) {
		// One less than half the size keeps the 2-pixel stroke inside the bounds. Size 16 gives
		// radius 7, with the stroke reaching 8.
		var radius = Math.Min(ActualWidth, ActualHeight) / 2 - 1;
		if (radius <= 0) return;
		var center = new Point(ActualWidth / 2, ActualHeight / 2);
		context.DrawEllipse(null, _track, center, radius, radius); // faint full-circle track
		var geometry = new StreamGeometry();
		using (var g = geometry.Open()) {                          // the moving 3/4 arc
			g.BeginFigure(new Point(center.X, center.Y - radius), false, false);
			// Top to left, clockwise with the large-arc flag, sweeps 270 degrees.
			g.ArcTo(new Point(center.X - radius, center.Y), new Size(radius, radius), 0, true, SweepDirection.Clockwise, true, false);
		}
		geometry.Freeze();
		context.DrawGeometry(null, _arc, geometry);
	}
}
