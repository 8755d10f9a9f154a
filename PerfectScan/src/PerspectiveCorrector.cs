/*
 * Lets the user place four corners of a quadrilateral on a bitmap and warps that region into an
 * upright rectangle image. The corners live in _corrPoints in bitmap pixels, ordered top-left,
 * top-right, bottom-right, bottom-left. They are seeded by an inset default, then optionally
 * replaced by a passed-in array, by automatic detection or by a full-image selection. Detected,
 * selected or dragged corner sets pass through per-corner checker delegates that clamp and
 * validate each point. Matching updater delegates then reposition the blue border lines, the blue
 * grid and the red cross marks, each a thin rectangle that is scaled, skewed and translated. A
 * press zooms in around the cursor and drags the nearest corner; release or leaving zooms back
 * out. After any bitmap change, InitBitmapDependents must run before InitRenderTransforms and the
 * line updates, because it resizes the overlays and resets the corners.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media.Imaging;


using profiler;
using System.Windows.Resources;

namespace PerfectScan
{
    /// <summary>
    /// Keeps the image, overlay shapes and zoom state for one editing session; toolBar,
    /// parentCanvas and RaiseProcessedEvent are not declared here and come from the ImageProcessor
    /// base.
    /// </summary>
    public class PerspectiveCorrector:ImageProcessor
    {
        /// <summary>
        /// WIZARD puts detect and select-all buttons in the toolbar, MANUAL puts apply and undo;
        /// both modes share the dragging and drawing logic.
        /// </summary>
        public enum Mode { WIZARD, MANUAL };
        /// <summary>
        /// Thickness in bitmap pixels of the four border lines and of each cross-mark stroke; it is
        /// also used as the CenterX or CenterY of their transforms.
        /// </summary>
        private const int _rectDimension = 5;
        private const double _rectOpacity = 1.0;
        /// <summary>
        /// Screen margin kept on the limiting side of the fitted image; InitRenderTransforms
        /// subtracts it twice from the clip width and height.
        /// </summary>
        private const int _imageMargin = 75;
        /// <summary>
        /// Seconds for both the zoom-in on press and the zoom-out on release.
        /// </summary>
        private const double _zoomAnimDuration = 0.2;
        /// <summary>
        /// Grid lines per direction; line i splits the edges at (i+1)/(count+1), so 3 lines fall at
        /// the quarter, half and three-quarter points and form a 4x4 grid.
        /// </summary>
        private const int _gridLinesCount = 3;
        private const int _gridLinesDimension = 3;
        /// <summary>
        /// Multiplier applied to the resting scale while a corner is dragged, so the drag view
        /// shows the bitmap at twice its fitted size.
        /// </summary>
        private const double _zoomFactor = 2.0;
        /// <summary>
        /// Full length of a cross-mark stroke in bitmap pixels, centered on its corner; also the
        /// default inset of the starting corners from the image edges.
        /// </summary>
        private const int _crossMarkSize = 20;

        /// <summary>
        /// Recreated on each InitBitmapDependents call; one brush is shared by every border and
        /// grid rectangle, the other by every cross-mark stroke.
        /// </summary>
        private SolidColorBrush _rectBrush;
        private SolidColorBrush _crossBrush;

        /// <summary>
        /// Updater redraws the lines touched by one corner; Checker clamps a proposed corner in
        /// place through ref and returns whether it keeps the shape valid, reading the other
        /// corners from the passed array.
        /// </summary>
        private delegate void Updater();
        private delegate bool Checker(ref System.Windows.Point newPoint, System.Windows.Point[] correctionPoints);
        /// <summary>
        /// Both arrays follow _corrPoints order (0 top-left, 1 top-right, 2 bottom-right, 3
        /// bottom-left), so a single index selects the validator and redraw for a dragged corner.
        /// </summary>
        private Updater[] _updaters = null;
        private Checker[] _checkers = null;

        /// <summary>
        /// _currentBitmap is what is shown and corrected; _undoBitmap holds the bitmap that was
        /// current before the last apply and is cleared by one undo.
        /// </summary>
        private WriteableBitmap _currentBitmap;
        private WriteableBitmap _undoBitmap;
        private Image _image;
        /// <summary>
        /// _clipCanvas is the fixed-size viewport added to the parent; _imageClipCanvas holds the
        /// image and all overlays in bitmap coordinates and is scaled and moved as one unit by its
        /// render transform.
        /// </summary>
        private Canvas _clipCanvas;
        private Canvas _imageClipCanvas;
        private int _clipWidth;
        private int _clipHeight;
        /// <summary>
        /// _fullScreenTransform keeps the resting fit, _zoomScreenTransform the zoom target of the
        /// current press, and _animZoomTransfrom is the one attached and animated between them;
        /// pointer positions are mapped to bitmap pixels through the animated one.
        /// </summary>
        private CompositeTransform _fullScreenTransform;
        private CompositeTransform _animZoomTransfrom;
        private CompositeTransform _zoomScreenTransform;
        private Storyboard _zoomStoryBoard;

        /// <summary>
        /// Filled rectangles used as lines: each is sized to the full bitmap width or height and
        /// then scaled, skewed and moved by its transform so it runs between two corner-derived
        /// points.
        /// </summary>
        private Rectangle _upRect;
        private Rectangle _leftRect;
        private Rectangle _downRect;
        private Rectangle _rightRect;
        private Rectangle[] _verGridRects;
        private Rectangle[] _horGridRects;
        private Rectangle[] _horCrossRects;
        private Rectangle[] _verCrossRects;

        private CompositeTransform _upTransform;
        private CompositeTransform _downTransform;
        private CompositeTransform _leftTransform;
        private CompositeTransform _rightTransform;
        private CompositeTransform[] _verGridTransform;
        private CompositeTransform[] _horGridTransform;
        private CompositeTransform[] _verCrossTransform;
        private CompositeTransform[] _horCrossTransform;

        /// <summary>
        /// Corner positions in bitmap pixels, ordered top-left, top-right, bottom-right,
        /// bottom-left; every border, grid and mark position is derived from these.
        /// </summary>
        private Point[] _corrPoints;

        /// <summary>
        /// Bitmap-space position of the press and the chosen corner's position at that moment; the
        /// corner is moved by the pointer's offset from the press, so it does not jump to the
        /// cursor.
        /// </summary>
        System.Windows.Point _mouseDown = new System.Windows.Point();
        System.Windows.Point _originalPoint = new System.Windows.Point();
        private bool _draggingInProgress = false;
        /// <summary>
        /// Index of the dragged corner, chosen by CalcPointToCorrect on each press.
        /// </summary>
        private int _corrPointIndex = 0;
        
        /// <summary>
        /// Builds the viewport and overlay tree, sets default corners, then optionally replaces
        /// them and draws everything; operParams, when not null, must be a Point array, and
        /// autoDetect takes priority over it.
        /// </summary>
        public PerspectiveCorrector(Mode mode, Canvas parentCan, WriteableBitmap bit, int width, int height, ToolBar tBar, object operParams, bool autoDetect)
            : base()
        {
            _clipHeight = height;
            _clipWidth = width;
            toolBar = tBar;
            // SetupUI only touches toolBar, so it can run before parentCanvas is assigned.
            SetupUI(mode);

            parentCanvas = parentCan;

            _clipCanvas = new Canvas();
            _clipCanvas.Width = width;
            _clipCanvas.Height = height;
            RectangleGeometry rectangle = new RectangleGeometry();
            // The clip rectangle is one pixel smaller than the canvas in each dimension, so
            // content is cut at width-1 and height-1.
            rectangle.Rect = new System.Windows.Rect(0, 0, width - 1, height - 1);
            _clipCanvas.Clip = rectangle;
            _clipCanvas.Background = (SolidColorBrush)App.Current.Resources["ImageBackgroundBrush"];
            parentCanvas.Children.Add(_clipCanvas);
            // The handlers sit on the viewport rather than on the image, so a press anywhere in
            // it, margin included, starts a drag.
            _clipCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(OnMouseLeftButtonDown);
            _clipCanvas.MouseMove += new MouseEventHandler(OnMouseMove);
            _clipCanvas.MouseLeftButtonUp += new MouseButtonEventHandler(OnMouseLeftButtonUp);
            _clipCanvas.MouseLeave += new MouseEventHandler(OnMouseLeave);

            _currentBitmap = bit;
            _image = new Image();
            Canvas.SetLeft(_image, 0);
            Canvas.SetTop(_image, 0);
            _undoBitmap = null;

            // Index 2 is bottom-right and 3 bottom-left, the clockwise order that the line updates
            // and checkers read from _corrPoints.
            _updaters = new Updater[4];
            _updaters[0] = new Updater(UpdateUpLeft);
            _updaters[1] = new Updater(UpdateUpRight);
            _updaters[2] = new Updater(UpdateDownRight);
            _updaters[3] = new Updater(UpdateDownLeft);
            _checkers = new Checker[4];
            _checkers[0] = new Checker(CheckUpLeft);
            _checkers[1] = new Checker(CheckUpRight);
            _checkers[2] = new Checker(CheckDownRight);
            _checkers[3] = new Checker(CheckDownLeft);

            _upRect = new Rectangle();
            _downRect = new Rectangle();
            _rightRect = new Rectangle();
            _leftRect = new Rectangle();

            _verGridRects = new Rectangle[_gridLinesCount];
            _horGridRects = new Rectangle[_gridLinesCount];
            _verGridTransform = new CompositeTransform[_gridLinesCount];
            _horGridTransform = new CompositeTransform[_gridLinesCount];
            for (int i = 0; i < _gridLinesCount; i++)
            {
                _verGridRects[i] = new Rectangle();
                _horGridRects[i] = new Rectangle();
            }

            _verCrossRects = new Rectangle[4];
            _horCrossRects = new Rectangle[4];
            _verCrossTransform = new CompositeTransform[4];
            _horCrossTransform = new CompositeTransform[4];
            for (int i = 0; i < 4; i++)
            {
                _verCrossRects[i] = new Rectangle();
                _horCrossRects[i] = new Rectangle();
            }

            // Children are added in draw order: image, then grid, then border lines and finally
            // cross marks, so the red marks paint over the blue lines.
            _imageClipCanvas = new Canvas();
            _imageClipCanvas.Children.Add(_image);
            for (int i = 0; i < _gridLinesCount; i++)
            {
                _imageClipCanvas.Children.Add(_verGridRects[i]);
                _imageClipCanvas.Children.Add(_horGridRects[i]);
            }
            _imageClipCanvas.Children.Add(_upRect);
            _imageClipCanvas.Children.Add(_leftRect);
            _imageClipCanvas.Children.Add(_downRect);
            _imageClipCanvas.Children.Add(_rightRect);
            for (int i = 0; i < 4; i++)
            {
                _imageClipCanvas.Children.Add(_verCrossRects[i]);
                _imageClipCanvas.Children.Add(_horCrossRects[i]);
            }
            _imageClipCanvas.CacheMode = new BitmapCache();
            _clipCanvas.Children.Add(_imageClipCanvas);

            // Must follow the rectangle creation above: it sizes and styles those shapes, creates
            // their transforms and writes the inset default corners.
            InitBitmapDependents();

            // Assigned after InitBitmapDependents, which would overwrite it; the caller's array is
            // kept by reference, so later drags change it in place, and a value that is not a
            // Point array throws on the cast.
            if (operParams != null)
            {
                _corrPoints = (Point[])operParams;
            }
            
            // Detection replaces any passed corners; when it fails it selects the whole bitmap
            // instead.
            if (autoDetect)
            {
                DetectCorrectionPoints();
            }
           
            // Resting view fit first, then each border line, the grid and the cross marks are
            // placed from the current corners.
            InitRenderTransforms();
            UpdateUpTransform();
            UpdateLeftTransform();
            UpdateDownTransform();
            UpdateRightTransform();
            UpdateGrid();
            UpdateCrossMarks();
        }

        /// <summary>
        /// Rebuilds everything that depends on the bitmap's size: image source, brushes, overlay
        /// sizes and transforms, default corners and the inner clip. Because it overwrites
        /// _corrPoints, callers that want other corners set them after this call.
        /// </summary>
        private void InitBitmapDependents()
        {
            _image.Source = _currentBitmap;

            _rectBrush = new SolidColorBrush(Colors.Blue);
            _crossBrush = new SolidColorBrush(Colors.Red);
            
            for (int i = 0; i < _gridLinesCount; i++)
            {
                // At scale 1 a horizontal bar spans the full bitmap width; UpdateHorizontalLine
                // sets ScaleX to the wanted length divided by this width.
                _horGridRects[i].Width = _currentBitmap.PixelWidth;
                _horGridRects[i].Height = _gridLinesDimension;
                _horGridRects[i].Fill = _rectBrush;
                _horGridRects[i].Opacity = _rectOpacity;
                // With a 3-pixel band, the -1 offset spreads it across the target line instead of
                // leaving it entirely below.
                Canvas.SetTop(_horGridRects[i], -1);
                Canvas.SetLeft(_horGridRects[i], 0);
                _horGridTransform[i] = new CompositeTransform();
                _horGridTransform[i].CenterX = 0;
                _horGridTransform[i].CenterY = _gridLinesDimension;
                _horGridRects[i].RenderTransform = _horGridTransform[i];
                _horGridRects[i].CacheMode = new BitmapCache();
            }
            for (int i = 0; i < _gridLinesCount; i++)
            {
                _verGridRects[i].Width = _gridLinesDimension;
                _verGridRects[i].Height = _currentBitmap.PixelHeight;
                _verGridRects[i].Fill = _rectBrush;
                _verGridRects[i].Opacity = _rectOpacity;
                Canvas.SetTop(_verGridRects[i], 0);
                Canvas.SetLeft(_verGridRects[i], -1);
                _verGridTransform[i] = new CompositeTransform();
                _verGridTransform[i].CenterX = _gridLinesDimension;
                _verGridTransform[i].CenterY = 0;
                _verGridRects[i].RenderTransform = _verGridTransform[i];
                _verGridRects[i].CacheMode = new BitmapCache();
            }

            for (int i = 0; i < 4; i++)
            {
                _verCrossRects[i].Width = _rectDimension;
                _verCrossRects[i].Height = _currentBitmap.PixelHeight;
                _verCrossRects[i].Fill = _crossBrush;
                _verCrossRects[i].Opacity = _rectOpacity;
                Canvas.SetTop(_verCrossRects[i], 0);
                Canvas.SetLeft(_verCrossRects[i], -2);
                _verCrossTransform[i] = new CompositeTransform();
                _verCrossTransform[i].CenterX = _rectDimension;
                _verCrossTransform[i].CenterY = 0;
                _verCrossRects[i].RenderTransform = _verCrossTransform[i];
                _verCrossRects[i].CacheMode = new BitmapCache();
                _horCrossRects[i].Width = _currentBitmap.PixelWidth;
                _horCrossRects[i].Height = _rectDimension;
                _horCrossRects[i].Fill = _crossBrush;
                _horCrossRects[i].Opacity = _rectOpacity;
                Canvas.SetTop(_horCrossRects[i], -2);
                Canvas.SetLeft(_horCrossRects[i], 0);
                _horCrossTransform[i] = new CompositeTransform();
                _horCrossTransform[i].CenterX = 0;
                _horCrossTransform[i].CenterY = _rectDimension;
                _horCrossRects[i].RenderTransform = _horCrossTransform[i];
                _horCrossRects[i].CacheMode = new BitmapCache();
            }

            _upRect.Width = _currentBitmap.PixelWidth;
            _upRect.Height = _rectDimension;
            _upRect.Fill = _rectBrush;
            _upRect.Opacity = _rectOpacity;
            // A top of -2 with a 5-pixel height spreads the band from two pixels above to three
            // below the line through its corners.
            Canvas.SetTop(_upRect, -2);
            Canvas.SetLeft(_upRect, 0);
            _upTransform = new CompositeTransform();
            _upTransform.CenterX = 0;
            _upTransform.CenterY = _rectDimension;
            _upRect.RenderTransform = _upTransform;
            _upRect.CacheMode = new BitmapCache();

            _leftRect.Width = _rectDimension;
            _leftRect.Height = _currentBitmap.PixelHeight;
            _leftRect.Fill = _rectBrush;
            _leftRect.Opacity = _rectOpacity;
            Canvas.SetTop(_leftRect, 0);
            Canvas.SetLeft(_leftRect, -2);
            _leftTransform = new CompositeTransform();
            _leftTransform.CenterX = _rectDimension;
            _leftTransform.CenterY = 0;
            _leftRect.RenderTransform = _leftTransform;
            _leftRect.CacheMode = new BitmapCache();
            
            _downRect.Width = _currentBitmap.PixelWidth;
            _downRect.Height = _rectDimension;
            _downRect.Fill = _rectBrush;
            _downRect.Opacity = _rectOpacity;
            Canvas.SetTop(_downRect, -2);
            Canvas.SetLeft(_downRect, 0);
            _downTransform = new CompositeTransform();
            _downTransform.CenterX = 0;
            _downTransform.CenterY = _rectDimension;
            _downRect.RenderTransform = _downTransform;
            _downRect.CacheMode = new BitmapCache();
            
            _rightRect.Width = _rectDimension;
            _rightRect.Height = _currentBitmap.PixelHeight;
            _rightRect.Fill = _rectBrush;
            _rightRect.Opacity = _rectOpacity;
            Canvas.SetTop(_rightRect, 0);
            Canvas.SetLeft(_rightRect, -2);
            _rightTransform = new CompositeTransform();
            _rightTransform.CenterX = _rectDimension;
            _rightTransform.CenterY = 0;
            _rightRect.RenderTransform = _rightTransform;
            _rightRect.CacheMode = new BitmapCache();

            // A fresh array is allocated, so any array handed out earlier by
            // GetCurrentCorrectionPoints stops tracking the corners.
            _corrPoints = new Point[4];
            int markOffset = _crossMarkSize;
            // The inset shrinks to a third of the shorter side when that side is 40 pixels or
            // less: a 100x30 bitmap gets offset 10 and corners (10,10), (90,10), (90,20), (10,20);
            // a 640x480 one keeps 20 and gets (20,20), (620,20), (620,460), (20,460).
            if (Math.Min(_currentBitmap.PixelHeight, _currentBitmap.PixelWidth) <= 2 * markOffset)
            {
                markOffset = Math.Min(_currentBitmap.PixelHeight, _currentBitmap.PixelWidth) / 3;
            }
            //set initial correction points
            _corrPoints[0].X = markOffset;
            _corrPoints[0].Y = markOffset;
            _corrPoints[1].X = _currentBitmap.PixelWidth - markOffset;
            _corrPoints[1].Y = markOffset;
            _corrPoints[2].X = _currentBitmap.PixelWidth - markOffset;
            _corrPoints[2].Y = _currentBitmap.PixelHeight - markOffset;
            _corrPoints[3].X = markOffset;
            _corrPoints[3].Y = _currentBitmap.PixelHeight - markOffset;

            // The inner canvas matches the bitmap in pixels, so overlay coordinates are bitmap
            // coordinates before the view transform is applied.
            _imageClipCanvas.Width = _currentBitmap.PixelWidth;
            _imageClipCanvas.Height = _currentBitmap.PixelHeight;
            RectangleGeometry imageCanvRect = new RectangleGeometry();
            imageCanvRect.Rect = new System.Windows.Rect(0, 0, _currentBitmap.PixelWidth - 1, _currentBitmap.PixelHeight - 1);
            _imageClipCanvas.Clip = imageCanvRect;
        }

        /// <summary>
        /// Validates a whole corner set in order 0 to 3 against that same candidate array. Each
        /// checker may clamp its point in place, and later checkers see the clamped values. On the
        /// first rejection it returns false and leaves _corrPoints unchanged, though the caller's
        /// array may already be clamped; on success a copy becomes the live corners.
        /// </summary>
        private bool SetCorrectionPoints(System.Windows.Point[] newCorrectionPoints)
        {
            for (int i = 0; i < newCorrectionPoints.Length; ++i)
            {
                if (_checkers[i](ref newCorrectionPoints[i], newCorrectionPoints) == false)
                {
                    return false;
                }
            }
            // Cloning keeps the caller's array separate from the live corners.
            _corrPoints = newCorrectionPoints.Clone() as Point[];
            return true;
        }

        /// <summary>
        /// Runs imagelib rectangle extraction on the raw pixels and turns its nodes into corners. A
        /// null result, a checker rejection or any exception inside the library or tracer calls all
        /// land in the catch, which selects the whole bitmap.
        /// </summary>
        private void DetectCorrectionPoints()
        {
            try
            {
                imagelib.Image<int> image = new imagelib.Image<int>(_currentBitmap.PixelWidth, _currentBitmap.PixelHeight, _currentBitmap.Pixels);
                imagelib.RectangleExtractionResult res;
                imagelib.RectangleExtractor.ExtractRectangle(image, out res);
                if (res != null)
                {
                    // Nodes 0 and 1 become corners 0 and 1, node 3 becomes bottom-right and node 2
                    // bottom-left.
                    System.Windows.Point[] newCorrPoints = new System.Windows.Point[]{new Point(res._nodes[0]._x, res._nodes[0]._y), 
                                            new Point(res._nodes[1]._x, res._nodes[1]._y),
                                            new Point(res._nodes[3]._x, res._nodes[3]._y),
                                            new Point(res._nodes[2]._x, res._nodes[2]._y)};
                    if (!SetCorrectionPoints(newCorrPoints))
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    throw new Exception();
                }
                // On success the profiler report is shown only when tracing is on, but the trace
                // is cleared in both cases.
                if (Tracer.IsTracingOn)
                {
                    MessageBox.Show(Tracer.Raport);
                }
                Tracer.Clear();
            }
            catch
            {
                // Fallback corners sit on the outermost pixels, (0,0) to (width-1, height-1); the
                // return value is ignored, so if they are rejected the previous corners remain.
                System.Windows.Point[] newCorrPoints = new System.Windows.Point[]{new System.Windows.Point(0, 0), 
                                            new System.Windows.Point(_currentBitmap.PixelWidth - 1, 0),
                                            new System.Windows.Point(_currentBitmap.PixelWidth - 1, _currentBitmap.PixelHeight - 1),
                                            new System.Windows.Point(0, _currentBitmap.PixelHeight - 1)};
                SetCorrectionPoints(newCorrPoints);
            }
        }

        /// <summary>
        /// Returns a new four-element array; Point is a struct, so later drags do not alter the
        /// returned state, unlike the array from GetCurrentCorrectionPoints.
        /// </summary>
        public override object GetState()
        {
            return new Point[] { _corrPoints[0],
                              _corrPoints[1],
                              _corrPoints[2],
                              _corrPoints[3]
            };
        }

        /// <summary>
        /// Has no body here; results leave through RaiseProcessedEvent in the apply and undo
        /// handlers, or through GetCorrected.
        /// </summary>
        public override void DeliverUpdatedBitmap()
        {
        }

        /// <summary>
        /// Computes the warped bitmap from the current corners without changing _currentBitmap, the
        /// undo slot or the display.
        /// </summary>
        public WriteableBitmap GetCorrected()
        {
            
            return CorrectPerspective();
        }

        /// <summary>
        /// Returns the live array: caller edits move the corners without a redraw, and the
        /// reference no longer tracks them once InitBitmapDependents or SetCorrectionPoints
        /// installs a new array.
        /// </summary>
        public Point[] GetCurrentCorrectionPoints()
        {
            return _corrPoints;
        }

        //************************** BUTTONS HANDLER *****************************
        private void SetupUI(Mode mode)
        {
            //place buttons in the toolbar
            if (mode == Mode.MANUAL)
            {
                // MANUAL mode edits the shown bitmap: apply replaces it with the warp and undo
                // restores one step.
                toolBar.AddCaptionedButton("/icons/edit.png", "apply", new RoutedEventHandler(OnCorrectClick));
                toolBar.AddCaptionedButton("/icons/undo.png", "undo", new RoutedEventHandler(OnUndoClick));
            }
            else if (mode == Mode.WIZARD)
            {
                // In WIZARD mode no button calls CorrectPerspective; the chosen corners are read
                // through GetState, GetCurrentCorrectionPoints or GetCorrected.
                toolBar.AddCaptionedButton("/icons/perspective.png", "detect", new RoutedEventHandler(OnDetectClick));
                toolBar.AddCaptionedButton("/icons/selectall.png", "select all", new RoutedEventHandler(OnSelectAllClick));
            }
        }

        //************************************************************************

        //*************************** UI INTERACTION HANDLERS ********************
        private void OnDetectClick(object sender, RoutedEventArgs e)
        {
            // Redetects, then InitRenderTransforms attaches a freshly fitted view transform, which
            // also drops any zoom in progress, before all lines are redrawn.
            DetectCorrectionPoints();
            InitRenderTransforms();
            UpdateUpTransform();
            UpdateLeftTransform();
            UpdateDownTransform();
            UpdateRightTransform();
            UpdateGrid();
            UpdateCrossMarks();
        }

        private void OnSelectAllClick(object sender, RoutedEventArgs e)
        {
            // Corners on the outermost pixels; with exactly these values CorrectPerspective takes
            // its plain-copy path.
            System.Windows.Point[] newCorrPoints = new System.Windows.Point[4];
            newCorrPoints[0].X = 0;
            newCorrPoints[0].Y = 0;
            newCorrPoints[1].X = _currentBitmap.PixelWidth - 1;
            newCorrPoints[1].Y = 0;
            newCorrPoints[2].X = _currentBitmap.PixelWidth - 1;
            newCorrPoints[2].Y = _currentBitmap.PixelHeight - 1;
            newCorrPoints[3].X = 0;
            newCorrPoints[3].Y = _currentBitmap.PixelHeight - 1;
            // The result is ignored: when the set is rejected the old corners stay, but the redraw
            // below still runs.
            SetCorrectionPoints(newCorrPoints);
            InitRenderTransforms();
            UpdateUpTransform();
            UpdateLeftTransform();
            UpdateDownTransform();
            UpdateRightTransform();
            UpdateGrid();
            UpdateCrossMarks();
        }

        private void OnUndoClick(object sender, RoutedEventArgs e)
        {
            // Undo is single-level: the slot is cleared after use, so a second undo does nothing
            // until the next apply.
            if (_undoBitmap != null)
            {
                _currentBitmap = _undoBitmap;
                _undoBitmap = null;
                // Corners return to the inset defaults for the restored bitmap, not to the corners
                // used before apply.
                InitBitmapDependents();

                InitRenderTransforms();
                UpdateUpTransform();
                UpdateLeftTransform();
                UpdateDownTransform();
                UpdateRightTransform();
                UpdateGrid();
                UpdateCrossMarks();

                RaiseProcessedEvent(_currentBitmap);
            }
        }

        private void OnCorrectClick(object sender, RoutedEventArgs e)
        {
            // The bitmap before the warp becomes the only undo step, replacing any older one.
            _undoBitmap = _currentBitmap;
            // The warped result can have a different size, so the overlays and the view fit are
            // rebuilt from it next.
            _currentBitmap = CorrectPerspective();
            InitBitmapDependents();

            InitRenderTransforms();
            UpdateUpTransform();
            UpdateLeftTransform();
            UpdateDownTransform();
            UpdateRightTransform();
            UpdateGrid();
            UpdateCrossMarks();

            RaiseProcessedEvent(_currentBitmap);
        }
        //************************************************************************

        //**************************** TRANSFORMATIONS ===************************

        //----------------------- Update transforms based on corner point coordinates--------------------
        private void InitRenderTransforms()
        {
            // Fits the bitmap inside the clip area minus the margin, using the smaller of the
            // width and height ratios; the limiting side gets the margin and the other side is
            // centered. For an 800x600 clip and 1600x1200 bitmap: 650/1600 = 0.40625 and 450/1200
            // = 0.375, so scale 0.375, translateX = (800 - 600)/2 = 100, translateY = 75.
            double scaleLandscape = (double)(_clipWidth - 2 * _imageMargin) / _currentBitmap.PixelWidth;
            double scalePortrait = (double)(_clipHeight - 2 * _imageMargin) / _currentBitmap.PixelHeight;

            double scale = scaleLandscape;
            double translateX = _imageMargin;
            double translateY = (_clipHeight - scale * _currentBitmap.PixelHeight) / 2.0;

            if (scalePortrait < scaleLandscape)
            {
                scale = scalePortrait;
                translateX = (_clipWidth - scale * _currentBitmap.PixelWidth) / 2.0;
                translateY = _imageMargin;
            }

            // New objects on each call: _fullScreenTransform keeps the resting values, while
            // _animZoomTransfrom starts equal to them and is what the storyboards animate.
            _fullScreenTransform = new CompositeTransform();
            _fullScreenTransform.ScaleX = scale;
            _fullScreenTransform.ScaleY = scale;
            _fullScreenTransform.TranslateX = translateX;
            _fullScreenTransform.TranslateY = translateY;

            _animZoomTransfrom = new CompositeTransform();
            _animZoomTransfrom.ScaleX = scale;
            _animZoomTransfrom.ScaleY = scale;
            _animZoomTransfrom.TranslateX = translateX;
            _animZoomTransfrom.TranslateY = translateY;

            // Left blank here; StartDragCorrection fills it on each press.
            _zoomScreenTransform = new CompositeTransform();

            _imageClipCanvas.RenderTransform = _animZoomTransfrom;
        }

        /// <summary>
        /// The top line runs from corner 0 to 1, bottom from 3 to 2, left from 0 to 3 and right
        /// from 1 to 2.
        /// </summary>
        private void UpdateUpTransform()
        {
            UpdateHorizontalLine(_corrPoints[0], _corrPoints[1], _upTransform);
        }

        private void UpdateDownTransform()
        {
            UpdateHorizontalLine(_corrPoints[3], _corrPoints[2], _downTransform);
        }

        private void UpdateLeftTransform()
        {
            UpdateVerticalLine(_corrPoints[0], _corrPoints[3], _leftTransform);
        }

        private void UpdateRightTransform()
        {
            UpdateVerticalLine(_corrPoints[1], _corrPoints[2], _rightTransform);
        }
        
        private void UpdateGrid()
        {
            for (int i = 0; i < _gridLinesCount; i++)
            {
                double imageXPtLeft = _corrPoints[0].X + (double)(i + 1) * (_corrPoints[3].X - _corrPoints[0].X) / (_gridLinesCount + 1);
                double imageYPtLeft = _corrPoints[0].Y + (double)(i + 1) * (_corrPoints[3].Y - _corrPoints[0].Y) / (_gridLinesCount + 1);
                double imageXPtRight = _corrPoints[1].X + (double)(i + 1) * (_corrPoints[2].X - _corrPoints[1].X) / (_gridLinesCount + 1);
                double imageYPtRight = _corrPoints[1].Y + (double)(i + 1) * (_corrPoints[2].Y - _corrPoints[1].Y) / (_gridLinesCount + 1);
                System.Windows.Point ptLeft = new System.Windows.Point(imageXPtLeft, imageYPtLeft);
                System.Windows.Point ptRight = new System.Windows.Point(imageXPtRight, imageYPtRight);
                UpdateHorizontalLine(ptLeft, ptRight, _horGridTransform[i]);

                double imageXPtUp = _corrPoints[0].X + (double)(i + 1) * (_corrPoints[1].X - _corrPoints[0].X) / (_gridLinesCount + 1);
                double imageYPtUp = _corrPoints[0].Y + (double)(i + 1) * (_corrPoints[1].Y - _corrPoints[0].Y) / (_gridLinesCount + 1);
                double imageXPtDown = _corrPoints[3].X + (double)(i + 1) * (_corrPoints[2].X - _corrPoints[3].X) / (_gridLinesCount + 1);
                double imageYPtDown = _corrPoints[3].Y + (double)(i + 1) * (_corrPoints[2].Y - _corrPoints[3].Y) / (_gridLinesCount + 1);
                System.Windows.Point ptUp = new System.Windows.Point(imageXPtUp, imageYPtUp);
                System.Windows.Point ptDown = new System.Windows.Point(imageXPtDown, imageYPtDown);
                UpdateVerticalLine(ptUp, ptDown, _verGridTransform[i]);
            }
        }

        private void UpdateCrossMarks()
        {
            for (int i = 0; i < 4; ++i)
            {
                // _crossMarkSize / 2 is integer division giving 10, so each stroke spans 20 pixels
                // centered on the corner.
                double imageXPtLeft = _corrPoints[i].X - _crossMarkSize / 2;
                double imageYPtLeft = _corrPoints[i].Y;
                double imageXPtRight = _corrPoints[i].X + _crossMarkSize / 2;
                double imageYPtRight = _corrPoints[i].Y;
                System.Windows.Point ptLeft = new System.Windows.Point(imageXPtLeft, imageYPtLeft);
                System.Windows.Point ptRight = new System.Windows.Point(imageXPtRight, imageYPtRight);
                UpdateHorizontalLine(ptLeft, ptRight, _horCrossTransform[i]);

                double imageXPtUp = _corrPoints[i].X;
                double imageYPtUp = _corrPoints[i].Y - _crossMarkSize / 2;
                double imageXPtDown = _corrPoints[i].X;
                double imageYPtDown = _corrPoints[i].Y + _crossMarkSize / 2;
                System.Windows.Point ptUp = new System.Windows.Point(imageXPtUp, imageYPtUp);
                System.Windows.Point ptDown = new System.Windows.Point(imageXPtDown, imageYPtDown);
                UpdateVerticalLine(ptUp, ptDown, _verCrossTransform[i]);
            }
        }

        /// <summary>
        /// Maps the full-width bar onto the segment from ptLeft to ptRight. ScaleX shrinks it to
        /// the horizontal distance, SkewY tilts it to the segment's slope, and the translate puts
        /// its start at ptLeft. (rightYPt - b) / width reduces to the slope k, so the angle is
        /// atan(k) in degrees using 3.14 for pi. For (20,20) to (620,50) on a 640-wide bitmap:
        /// ScaleX = 600/640 = 0.9375, k = 0.05, SkewY about 2.86 degrees.
        /// </summary>
        private void UpdateHorizontalLine(System.Windows.Point ptLeft, System.Windows.Point ptRight, CompositeTransform transform)
        {
            double scaleX = 1.0 * Math.Abs(ptLeft.X - ptRight.X) / _currentBitmap.PixelWidth;
            double k = (ptLeft.Y - ptRight.Y) / (ptLeft.X - ptRight.X);
            double b = -k * ptLeft.X + ptLeft.Y;
            double rightYPt = k * (_currentBitmap.PixelWidth - ptLeft.X) + ptLeft.Y;
            double gradSkewY = 180 * Math.Atan((rightYPt - b) / _currentBitmap.PixelWidth) / 3.14;
            transform.ScaleX = scaleX;
            transform.SkewY = gradSkewY;
            // The bar extends rightward from this start because ScaleX uses the absolute distance,
            // so callers pass the left point first.
            transform.TranslateY = ptLeft.Y;
            transform.TranslateX = ptLeft.X;
        }

        /// <summary>
        /// Vertical counterpart: ScaleY is the vertical distance over the bitmap height, SkewX is
        /// atan of the dx/dy slope in degrees, and the bar extends downward from ptUp, so callers
        /// pass the upper point first.
        /// </summary>
        private void UpdateVerticalLine(System.Windows.Point ptUp, System.Windows.Point ptDown, CompositeTransform transform)
        {
            double scaleY = 1.0 * Math.Abs(ptUp.Y - ptDown.Y) / _currentBitmap.PixelHeight;
            double k = (ptUp.X - ptDown.X) / (ptUp.Y - ptDown.Y);
            double b = -k * ptUp.Y + ptUp.X;
            double downXPt = k * (_currentBitmap.PixelHeight - ptUp.Y) + ptUp.X;
            double gradSkewX = 180 * Math.Atan((downXPt - b) / _currentBitmap.PixelHeight) / 3.14;
            transform.ScaleY = scaleY;
            transform.SkewX = gradSkewX;
            transform.TranslateX = ptUp.X;
            transform.TranslateY = ptUp.Y;
        }
        //-------------------------------------------------------------------
        private void UpdateUpLeft()
        {
            // Each corner updater redraws only the two border lines that meet at its corner, but
            // always the whole grid and all marks, since those depend on every corner.
            UpdateUpTransform();
            UpdateLeftTransform();
            UpdateGrid();
            UpdateCrossMarks();
        }
        private void UpdateUpRight()
        {
            UpdateUpTransform();
            UpdateRightTransform();
            UpdateGrid();
            UpdateCrossMarks();
        }
        private void UpdateDownLeft()
        {
            UpdateDownTransform();
            UpdateLeftTransform();
            UpdateGrid();
            UpdateCrossMarks();
        }
        private void UpdateDownRight()
        {
            UpdateDownTransform();
            UpdateRightTransform();
            UpdateGrid();
            UpdateCrossMarks();
        }
        //-------------------------------------------------------------------
        private bool CheckUpLeft(ref System.Windows.Point newPoint, System.Windows.Point[] correctionPoints)
        {
            bool res = false;
            // Slope of the diagonal from corner 1 to corner 3; the new top-left must lie above it,
            // meaning a smaller y because y grows downward. Clamping to x >= 0 and y >= 0 comes
            // before the test, so a drag past the edge pins the corner there instead of being
            // rejected.
            double k = (correctionPoints[1].Y - correctionPoints[3].Y) / (correctionPoints[1].X - correctionPoints[3].X);
            if (newPoint.X < 0)
            {
                newPoint.X = 0;
            }
            if (newPoint.Y < 0)
            {
                newPoint.Y = 0;
            }
            // With corner 1 at (100,0) and corner 3 at (0,100): k = -1 and the diagonal at x = 20
            // is y = 80, so (20,20) passes while (70,70) fails against y = 30.
            if (newPoint.X < correctionPoints[1].X &&
                newPoint.Y < correctionPoints[3].Y &&
                newPoint.Y < k * (newPoint.X - correctionPoints[1].X) + correctionPoints[1].Y)
            {
                res = true;
            }
            return res;
        }
        /// <summary>
        /// Mirror of CheckUpLeft's rule for top-right: clamped to the right and top edges, and
        /// kept above the diagonal through corners 0 and 2.
        /// </summary>
        private bool CheckUpRight(ref System.Windows.Point newPoint, System.Windows.Point[] correctionPoints)
        {
            bool res = false;
            double k = (correctionPoints[0].Y - correctionPoints[2].Y) / (correctionPoints[0].X - correctionPoints[2].X);
            // The limit is width-1, the last pixel column, matching the select-all corners.
            if (newPoint.X > _currentBitmap.PixelWidth - 1)
            {
                newPoint.X = _currentBitmap.PixelWidth - 1;
            }
            if (newPoint.Y < 0)
            {
                newPoint.Y = 0;
            }
            // With corner 0 at (0,0) and corner 2 at (100,100): k = 1, so at x = 80 the point
            // needs y < 80; (80,10) passes and (80,90) fails.
            if (newPoint.X > correctionPoints[0].X &&
                newPoint.Y < correctionPoints[2].Y &&
                newPoint.Y < k * (newPoint.X - correctionPoints[0].X) + correctionPoints[0].Y)
            {
                res = true;
            }
            return res;
        }
        private bool CheckDownLeft(ref System.Windows.Point newPoint, System.Windows.Point[] correctionPoints)
        {
            bool res = false;
            // Bottom-left must be left of corner 2, below corner 0 and below the diagonal through
            // corners 0 and 2, after being clamped to x >= 0 and y <= height-1.
            double k = (correctionPoints[0].Y - correctionPoints[2].Y) / (correctionPoints[0].X - correctionPoints[2].X);
            if (newPoint.X < 0)
            {
                newPoint.X = 0;
            }
            if (newPoint.Y > _currentBitmap.PixelHeight - 1)
            {
                newPoint.Y = _currentBitmap.PixelHeight - 1;
            }
            if (newPoint.X < correctionPoints[2].X &&
                newPoint.Y > correctionPoints[0].Y &&
                newPoint.Y > k * (newPoint.X - correctionPoints[0].X) + correctionPoints[0].Y)
            {
                res = true;
            }
            return res;
        }
        private bool CheckDownRight(ref System.Windows.Point newPoint, System.Windows.Point[] correctionPoints)
        {
            bool res = false;
            // Bottom-right is clamped to the last column and row, then must be right of corner 3,
            // below corner 1 and below the diagonal through corners 1 and 3.
            double k = (correctionPoints[1].Y - correctionPoints[3].Y) / (correctionPoints[1].X - correctionPoints[3].X);
            if (newPoint.X > _currentBitmap.PixelWidth - 1)
            {
                newPoint.X = _currentBitmap.PixelWidth - 1;
            }
            if (newPoint.Y > _currentBitmap.PixelHeight - 1)
            {
                newPoint.Y = _currentBitmap.PixelHeight - 1;
            }
            if (newPoint.X > correctionPoints[3].X &&
                newPoint.Y > correctionPoints[1].Y &&
                newPoint.Y > k * (newPoint.X - correctionPoints[1].X) + correctionPoints[1].Y)
            {
                res = true;
            }
            return res;
        }
        //--------------------------------------------------------------------
        //----------------------------Mouse user interaction----------------
        //--------------------------------------------------------------------
        private void CalcPointToCorrect(double imageX, double imageY)
        {
            // Picks the corner nearest the press in bitmap pixels with no distance limit, so every
            // press grabs some corner; on equal distances the lower index wins because the
            // comparison is strict.
            _originalPoint = _corrPoints[0];
            _corrPointIndex = 0;

            double minDist = Math.Sqrt(Math.Pow(_corrPoints[0].X - imageX, 2) + Math.Pow(_corrPoints[0].Y - imageY, 2));
            for (int i = 1; i < 4; i++)
            {
                double dist = Math.Sqrt(Math.Pow(_corrPoints[i].X - imageX, 2) + Math.Pow(_corrPoints[i].Y - imageY, 2));
                if (dist < minDist)
                {
                    minDist = dist;
                    _originalPoint = _corrPoints[i];
                    _corrPointIndex = i;
                }
            }
        }
        //-------------------------------------------------------------
        private void StartDragCorrection(double mousePointX, double mousePointY)
        {
            _draggingInProgress = true;
            // Inverts the current view transform (scale then translate, no skew) to get bitmap
            // pixels; with scale 0.375 and translate (100,75), a press at (250,150) maps to pixel
            // (400,200).
            double imageX = (mousePointX - _animZoomTransfrom.TranslateX) / _animZoomTransfrom.ScaleX;
            double imageY = (mousePointY - _animZoomTransfrom.TranslateY) / _animZoomTransfrom.ScaleY;
            _mouseDown.X = imageX;
            _mouseDown.Y = imageY;
            CalcPointToCorrect(imageX, imageY);

            //start zoom animation
            _zoomScreenTransform.ScaleX = _fullScreenTransform.ScaleX * _zoomFactor;
            _zoomScreenTransform.ScaleY = _fullScreenTransform.ScaleY * _zoomFactor;
            // The zoom target doubles the resting scale and picks the translate so the pressed
            // pixel stays under the cursor: translate = mouse - scale * pixel. In the example,
            // scale 0.75 gives translateX = 250 - 300 = -50 and translateY = 150 - 150 = 0.
            _zoomScreenTransform.TranslateX = mousePointX - _zoomScreenTransform.ScaleX * imageX;
            _zoomScreenTransform.TranslateY = mousePointY - _zoomScreenTransform.ScaleY * imageY;

            // Only To values are set, so each animation starts from the property's current value
            // and a new zoom continues smoothly from a half-finished one.
            Duration zoomDuration = new Duration(TimeSpan.FromSeconds(_zoomAnimDuration));
            DoubleAnimation scaleXAnim = new DoubleAnimation();
            DoubleAnimation scaleYAnim = new DoubleAnimation();
            DoubleAnimation translateXAnim = new DoubleAnimation();
            DoubleAnimation translateYAnim = new DoubleAnimation();
            scaleXAnim.Duration = zoomDuration;
            scaleYAnim.Duration = zoomDuration;
            translateXAnim.Duration = zoomDuration;
            translateYAnim.Duration = zoomDuration;
            scaleXAnim.To = _zoomScreenTransform.ScaleX;
            scaleYAnim.To = _zoomScreenTransform.ScaleY;
            translateXAnim.To = _zoomScreenTransform.TranslateX;
            translateYAnim.To = _zoomScreenTransform.TranslateY;
            _zoomStoryBoard = new Storyboard();
            _zoomStoryBoard.Duration = zoomDuration;
            _zoomStoryBoard.Children.Add(scaleXAnim);
            _zoomStoryBoard.Children.Add(scaleYAnim);
            _zoomStoryBoard.Children.Add(translateXAnim);
            _zoomStoryBoard.Children.Add(translateYAnim);
            // All four animations target _animZoomTransfrom, the same object DragCorrection uses
            // to map the pointer, so the mapping follows what is drawn during the zoom.
            Storyboard.SetTarget(scaleXAnim, _animZoomTransfrom);
            Storyboard.SetTarget(scaleYAnim, _animZoomTransfrom);
            Storyboard.SetTarget(translateXAnim, _animZoomTransfrom);
            Storyboard.SetTarget(translateYAnim, _animZoomTransfrom);
            Storyboard.SetTargetProperty(scaleXAnim, new PropertyPath("(CompositeTransform.ScaleX)"));
            Storyboard.SetTargetProperty(scaleYAnim, new PropertyPath("(CompositeTransform.ScaleY)"));
            Storyboard.SetTargetProperty(translateXAnim, new PropertyPath("(CompositeTransform.TranslateX)"));
            Storyboard.SetTargetProperty(translateYAnim, new PropertyPath("(CompositeTransform.TranslateY)"));
            _zoomStoryBoard.Begin();
        }

        private void DragCorrection(System.Windows.Point currMousePoint)
        {
            // Maps the pointer with the animated transform; the corner moves by the bitmap-space
            // offset from the press, so once the zoom settles an unmoved pointer gives an offset
            // of about zero.
            double imageX = (currMousePoint.X - _animZoomTransfrom.TranslateX) / _animZoomTransfrom.ScaleX;
            double imageY = (currMousePoint.Y - _animZoomTransfrom.TranslateY) / _animZoomTransfrom.ScaleY;
            double deltaX = imageX - _mouseDown.X;
            double deltaY = imageY - _mouseDown.Y;
            System.Windows.Point newCorrPoint = new System.Windows.Point();
            newCorrPoint.X = _originalPoint.X + deltaX;
            newCorrPoint.Y = _originalPoint.Y + deltaY;
            // The checker clamps newCorrPoint and tests it against the live corners; on rejection
            // nothing changes and the corner keeps its last accepted position.
            if (_checkers[_corrPointIndex](ref newCorrPoint, _corrPoints))
            {
                _corrPoints[_corrPointIndex].X = newCorrPoint.X;
                _corrPoints[_corrPointIndex].Y = newCorrPoint.Y;
                // Redraws the two border lines at this corner, plus the grid and the marks.
                _updaters[_corrPointIndex]();
            }
        }


        private void EndDragCorrection()
        {
            // Clearing the flag first makes later moves ignored while the view animates back to
            // the resting fit.
            _draggingInProgress = false;
            //begin zoom animation out
            Duration zoomDuration = new Duration(TimeSpan.FromSeconds(_zoomAnimDuration));
            DoubleAnimation scaleXAnim = new DoubleAnimation();
            DoubleAnimation scaleYAnim = new DoubleAnimation();
            DoubleAnimation translateXAnim = new DoubleAnimation();
            DoubleAnimation translateYAnim = new DoubleAnimation();
            scaleXAnim.Duration = zoomDuration;
            scaleYAnim.Duration = zoomDuration;
            translateXAnim.Duration = zoomDuration;
            translateYAnim.Duration = zoomDuration;
            scaleXAnim.To = _fullScreenTransform.ScaleX;
            scaleYAnim.To = _fullScreenTransform.ScaleY;
            translateXAnim.To = _fullScreenTransform.TranslateX;
            translateYAnim.To = _fullScreenTransform.TranslateY;
            _zoomStoryBoard = new Storyboard();
            _zoomStoryBoard.Duration = zoomDuration;
            _zoomStoryBoard.Children.Add(scaleXAnim);
            _zoomStoryBoard.Children.Add(scaleYAnim);
            _zoomStoryBoard.Children.Add(translateXAnim);
            _zoomStoryBoard.Children.Add(translateYAnim);
            Storyboard.SetTarget(scaleXAnim, _animZoomTransfrom);
            Storyboard.SetTarget(scaleYAnim, _animZoomTransfrom);
            Storyboard.SetTarget(translateXAnim, _animZoomTransfrom);
            Storyboard.SetTarget(translateYAnim, _animZoomTransfrom);
            Storyboard.SetTargetProperty(scaleXAnim, new PropertyPath("(CompositeTransform.ScaleX)"));
            Storyboard.SetTargetProperty(scaleYAnim, new PropertyPath("(CompositeTransform.ScaleY)"));
            Storyboard.SetTargetProperty(translateXAnim, new PropertyPath("(CompositeTransform.TranslateX)"));
            Storyboard.SetTargetProperty(translateYAnim, new PropertyPath("(CompositeTransform.TranslateY)"));
            _zoomStoryBoard.Begin();
        }

        //--------------------------------------------------------------------
        //----------------------------Event handlers -------------------------
        //--------------------------------------------------------------------
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the viewport ends a drag in the same way a button release does.
            if (_draggingInProgress)
            {
                EndDragCorrection();
            }
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_draggingInProgress)
            {
                EndDragCorrection();
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingInProgress)
            {
                System.Windows.Point corrToolScreenPos = new System.Windows.Point();
                corrToolScreenPos.X = e.GetPosition(_clipCanvas).X;
                corrToolScreenPos.Y = e.GetPosition(_clipCanvas).Y;
                DragCorrection(corrToolScreenPos);
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Every press starts a drag with no hit test, so the nearest corner is grabbed
            // wherever the press lands in the viewport.
            StartDragCorrection(e.GetPosition(_clipCanvas).X, e.GetPosition(_clipCanvas).Y);
        }

        /// <summary>
        /// Copies the corners into an imagelib.Rectangle and returns a new bitmap. When all four
        /// corners sit exactly on the outermost pixels it returns a same-size pixel copy and skips
        /// the warp; otherwise imagelib's ExtractRectangle builds the result, whose size comes from
        /// that library.
        /// </summary>
        private WriteableBitmap CorrectPerspective()
        {
            imagelib.Rectangle rect = new imagelib.Rectangle();
            rect.topLeft.x = _corrPoints[0].X;
            rect.topLeft.y = _corrPoints[0].Y;
            rect.topRight.x = _corrPoints[1].X;
            rect.topRight.y = _corrPoints[1].Y;
            rect.bottomRight.x = _corrPoints[2].X;
            rect.bottomRight.y = _corrPoints[2].Y;
            rect.bottomLeft.x = _corrPoints[3].X;
            rect.bottomLeft.y = _corrPoints[3].Y;
            imagelib.Image<int> image = new imagelib.Image<int>(_currentBitmap.PixelWidth, _currentBitmap.PixelHeight, _currentBitmap.Pixels);
            imagelib.Image<int> result = null;
            WriteableBitmap resBitmap = null;
            // These are exact double comparisons, so only corners placed precisely on the edge
            // pixels, for example by select-all or by clamping at the image border, take the copy
            // path.
            if ((rect.topLeft.x == 0 && rect.topLeft.y == 0 &&
                rect.topRight.x == image.Width - 1 && rect.topRight.y == 0 &&
                rect.bottomLeft.x == 0 && rect.bottomLeft.y == image.Height - 1 &&
                rect.bottomRight.x == image.Width - 1 && rect.bottomRight.y == image.Height - 1))
            {
                Tracer.RecordStart("persp_nocorrection");
                resBitmap = new WriteableBitmap(image.Width, image.Height);
                // Array.Copy fills the new bitmap's Pixels from the int data, one element per
                // pixel.
                Array.Copy(image.Data, resBitmap.Pixels, image.Data.Length);
                Tracer.RecordEnd("persp_nocorrection");
            }
            else
            {
                //correct perspective ONLY when the rectangle really needs correction

                Tracer.RecordStart("persp_correction");
                imagelib.Image<int>.ExtractRectangle(image, rect, out result);
                resBitmap = new WriteableBitmap(result.Width, result.Height);
                Array.Copy(result.Data, resBitmap.Pixels, result.Data.Length);
                Tracer.RecordEnd("persp_correction");
            }

            // Here the report is shown and the trace cleared only when tracing is on; otherwise
            // this method leaves the recorded timings in Tracer.
            if (Tracer.IsTracingOn)
            {
                MessageBox.Show(Tracer.Raport);
                Tracer.Clear();
            }
            return resBitmap;
        }
        //---------------------------------------------------------------------------
    }
}
