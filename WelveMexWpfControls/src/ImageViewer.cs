/*
 * Shows an image in a templated scroll viewer, zooming it with Ctrl plus the mouse wheel and
 * panning it by dragging with the left button. OnApplyTemplate caches the image, canvas, scroll
 * viewer and a transform named matrixTransform, and wires the handlers, so all interaction needs
 * it to have run first. CurrentScale is a percentage that the wheel handler changes and that the
 * ScrollCenterPoint callback reads to turn an image point into scroll offsets. The canvas takes
 * the image's size whenever the image is resized and is scaled by every zoom step, so the scroll
 * extent follows the zoom.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace WelveMex.Wpf.Controls;

/// <summary>
/// <see cref="Image"/>要素の画像を表示します。<br/>
/// </summary>
[TemplatePart(Name = PART_Image, Type = typeof(Image))]
[TemplatePart(Name = PART_Canvas, Type = typeof(Canvas))]
[TemplatePart(Name = PART_ScrollViewer, Type = typeof(ScrollViewer))]
public class ImageViewer : Control
{
	#region DependencyProperty

	/// <summary>
	/// <see cref="Source"/>プロパティ識別子を表します。
	/// </summary>
	public readonly static DependencyProperty SourceProperty =
		DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(ImageViewer),
			new FrameworkPropertyMetadata(null));

	/// <summary>
	/// <see cref="ScaleSets"/>プロパティ識別子を表します。
	/// </summary>
	public readonly static DependencyProperty ScaleSetsProperty =
		DependencyProperty.Register(nameof(ScaleSets), typeof(int[]), typeof(ImageViewer),
			new FrameworkPropertyMetadata(null));

	/// <summary>
	/// <see cref="MaxScale"/>プロパティ識別子を表します。
	/// </summary>
	public readonly static DependencyProperty MaxScaleProperty =
		DependencyProperty.Register(nameof(MaxScale), typeof(int), typeof(ImageViewer),
			new FrameworkPropertyMetadata(1000));

	/// <summary>
	/// <see cref="ScrollCenterPoint"/>プロパティ識別子を表します。
	/// </summary>
	public readonly static DependencyProperty ScrollCenterPointProperty =
		DependencyProperty.Register(nameof(ScrollCenterPoint), typeof(Point), typeof(ImageViewer),
			new FrameworkPropertyMetadata(new Point(0.0, 0.0), FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
				(sender, e) =>
				{
					// The scroll viewer is only known after OnApplyTemplate, so a value set before
					// the template is applied scrolls nothing.
					if (e.OldValue != e.NewValue && e.NewValue is Point center && sender is ImageViewer self && self.scrollViewer != null)
					{
						// The centre is in unscaled image coordinates and CurrentScale is a
						// percentage, so dividing by 100 gives the factor. At 200 %, a centre of
						// (300, 200) in a 400 by 300 viewport scrolls to offsets 400 and 250,
						// which puts that point in the middle of the view.
						var scale = self.CurrentScale / 100;
						self.scrollViewer!.ScrollToHorizontalOffset((center.X * scale) - (self.scrollViewer.ViewportWidth / 2));
						self.scrollViewer.ScrollToVerticalOffset((center.Y * scale) - (self.scrollViewer.ViewportHeight / 2));
					}
				}));

	#endregion

	static ImageViewer()
		=> DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageViewer), new FrameworkPropertyMetadata(typeof(ImageViewer)));

	#region プロパティ

	/// <summary>
	/// 画像を取得または設定します。
	/// </summary>
	public ImageSource? Source
	{
		get => (ImageSource?)GetValue(SourceProperty);
		set => SetValue(SourceProperty, value);
	}

	/// <summary>
	/// 縮尺集合を取得または設定します。
	/// </summary>
	public int[]? ScaleSets
	{
		get => (int[]?)GetValue(ScaleSetsProperty);
		set => SetValue(ScaleSetsProperty, value);
	}

	/// <summary>
	/// 最大縮尺を取得または設定します。
	/// </summary>
	public int MaxScale
	{
		get => (int)GetValue(MaxScaleProperty);
		set => SetValue(MaxScaleProperty, value);
	}

	/// <summary>
	/// スクロールの中央の位置を取得または設定します。
	/// </summary>
	public Point ScrollCenterPoint
	{
		private get => (Point)GetValue(ScrollCenterPointProperty);
		// Only setting is public. Setting the same point again raises no change, so the view does
		// not scroll again.
		set => SetValue(ScrollCenterPointProperty, value);
	}

	/// <summary>
	/// 現在の縮尺を取得します。
	/// </summary>
	public double CurrentScale
	{
		// 100 means the image's own size; only the Ctrl+wheel handler changes it.
		get;
		private set;
	} = 100.0;

	#endregion

	#region フィールド

	private Image? image;
	private ScrollViewer? scrollViewer;
	private Canvas? canvas;
	private MatrixTransform? matrixTransform;

	#endregion

	#region パーツ

	private const string PART_Image = nameof(PART_Image);
	private const string PART_Canvas = nameof(PART_Canvas);
	private const string PART_ScrollViewer = nameof(PART_ScrollViewer);

	#endregion

	#region テンプレート適用

	/// <summary>
	/// テンプレート適用時に呼ばれます。
	/// </summary>
	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		// The template must supply all three parts, since they are dereferenced right below.
		// matrixTransform must exist before the first zoom.
		var image = this.image = GetTemplateChild(PART_Image) as Image;
		var canvas = this.canvas = GetTemplateChild(PART_Canvas) as Canvas;
		var scrollViewer = this.scrollViewer = GetTemplateChild(PART_ScrollViewer) as ScrollViewer;
		this.matrixTransform = GetTemplateChild("matrixTransform") as MatrixTransform;

		image!.SizeChanged += Image_SizeChanged;
		canvas!.PreviewMouseWheel += Canvas_PreviewMouseWheel;
		scrollViewer!.PreviewMouseLeftButtonDown += ScrollViewer_PreviewMouseLeftButtonDown;
		scrollViewer!.PreviewMouseLeftButtonUp += ScrollViewer_PreviewMouseLeftButtonUp;
		scrollViewer!.PreviewMouseMove += ScrollViewer_PreviewMouseMove;
	}

	#endregion

	#region Imageに関するイベント

	private void Image_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Keeps the scrollable canvas the same size as the image; a later zoom multiplies this
		// size.
		this.canvas!.Height = e.NewSize.Height;
		this.canvas!.Width = e.NewSize.Width;
	}

	#endregion

	#region 「Ctrl」+「ホイール」で拡大縮小

	private void Canvas_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
	{
		// Without Ctrl the wheel scrolls as usual. With Ctrl the event is marked handled so the
		// viewer does not also scroll.
		if ((Keyboard.Modifiers & ModifierKeys.Control) <= 0)
			return;

		e.Handled = true;

		double rate;
		if (this.ScaleSets != null)
		{
			// The current scale is looked up by its integer value and moved one entry down on a
			// backward wheel turn, up otherwise; past either end nothing changes. If it is not in
			// the set, IndexOf gives -1, so zooming in jumps to the first entry and zooming out
			// does nothing. With {50, 100, 200} at 100, zooming in gives rate 2.0 and scale 200.
			var scaleIndex = Array.IndexOf(this.ScaleSets, (int)this.CurrentScale);
			scaleIndex += e.Delta < 0 ? -1 : 1;
			if (scaleIndex < 0 || scaleIndex >= this.ScaleSets.Length)
				return;
			rate = this.ScaleSets[scaleIndex] / this.CurrentScale;
			this.CurrentScale = this.ScaleSets[scaleIndex];
		}
		else
		{
			// Steps of 10 points that must stay above 0 and may reach MaxScale; from 100, zooming
			// in gives 110 and rate 1.1.
			var scale = this.CurrentScale + (e.Delta < 0 ? -10 : 10);
			if (scale <= 0 || this.MaxScale < scale)
				return;
			rate = scale / this.CurrentScale;
			this.CurrentScale = scale;
		}
		this.canvas!.Height *= rate;
		this.canvas!.Width *= rate;

		var matrix = new Matrix();
		// The transform gets the absolute factor, such as 1.5 at 150 %, not the step rate.
		matrix.Scale(this.CurrentScale * 0.01, this.CurrentScale * 0.01);
		this.matrixTransform!.Matrix = matrix;


		// Keeps the image point under the mouse fixed: its content position (offset plus mouse) is
		// scaled by rate, then the mouse position is subtracted. With offset 100, mouse at 50 and
		// rate 2, the point at 150 moves to 300 and the new offset is 250.
		var mousePosition = e.GetPosition(this.scrollViewer!);
		this.scrollViewer!.ScrollToHorizontalOffset((this.scrollViewer.HorizontalOffset + mousePosition.X) * rate - mousePosition.X);
		this.scrollViewer.ScrollToVerticalOffset((this.scrollViewer.VerticalOffset + mousePosition.Y) * rate - mousePosition.Y);
	}

	#endregion

	#region 「左クリックの押下」でドラッグ

	private bool IsMouseDown { get; set; }
	private Point DragStartPoint { get; set; }

	private void ScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		var scrollViewer = sender as ScrollViewer;
		var element = e.OriginalSource as DependencyObject;
		// A press anywhere on a scroll bar starts no drag, so the bar works normally.
		while (element != null && element != scrollViewer)
		{
			if (element is ScrollBar)
				return;
			element = VisualTreeHelper.GetParent(element);
		}

		//スクロールバーをクリックしていない
		this.IsMouseDown = true;
		this.DragStartPoint = e.GetPosition(this.scrollViewer);
		// Capture keeps move and release events coming while the pointer is outside the viewer.
		this.scrollViewer!.CaptureMouse();
	}

	private void ScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		if (!this.IsMouseDown)
			return;

		this.IsMouseDown = false;
		this.scrollViewer!.ReleaseMouseCapture();
	}

	private void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
	{
		if (!this.IsMouseDown)
			return;

		var position = e.GetPosition(this.scrollViewer);
		// Scrolls against the pointer by the distance since the last event, so the image follows
		// the cursor: moving 10 pixels right lowers the horizontal offset by 10.
		this.scrollViewer!.ScrollToHorizontalOffset(this.scrollViewer.HorizontalOffset - (position.X - this.DragStartPoint.X));
		this.scrollViewer.ScrollToVerticalOffset(this.scrollViewer.VerticalOffset - (position.Y - this.DragStartPoint.Y));
		this.DragStartPoint = position;
	}

	#endregion
}
