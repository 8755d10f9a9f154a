using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;





namespace PerfectScan
{
    /// <summary>
    /// Класс, отвечающий за кадрирование изображения.
    /// </summary>
    public class ImageCropper : ImageProcessor
    {
        /* Константы, отвечающие за обозначение крайностей области кадрирования изображения: правое, левое, верхние и нижнее*/
        const int UP = 0;
        const int RIGHT = 1;
        const int DOWN = 2;
        const int LEFT = 3;

        // Размер границ затемения обрезаемой области
        const int rectDimension = 5;
        // Прозрачность изменяемой границы затемнения
        const double rectOpacity = 1.0;

        SolidColorBrush rectBrush;

        WriteableBitmap currBitmap;
        WriteableBitmap undoBitmap;

        Canvas clipCanvas;
        Canvas imageClipCanvas;
        Image image;

        int clipWidth;
        int clipHeight;

        /// <summary>
        /// Edges in bitmap pixels, indexed by UP, RIGHT, DOWN, LEFT. Top and bottom are Y values;
        /// left and right are X values.
        /// </summary>
        double[] cropRect;

        CompositeTransform currTransform;

        Rectangle[] rects = null;

        CompositeTransform upTransform;
        CompositeTransform downTransform;
        CompositeTransform leftTransform;
        CompositeTransform rightTransform;

        bool manipulationInProgres;
        int correctionSide;
        /// <summary>
        /// The press point in bitmap coordinates. Each drag is measured from here, so an edge moves
        /// by the finger's offset instead of jumping to the finger.
        /// </summary>
        Point mouseDown = new Point();
        /// <summary>
        /// The value the dragged edge had at the press. It is added to the offset on every move.
        /// </summary>
        double originalValue;


        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="parentCan">Канвас, в который будет рисоваться обрабатываемое изображение. В дальнейшем это изображение можно будет достать из этого канваса с помощью корректора.</param>
        /// <param name="bit">WriteableBitmap сканируемого изображения.</param>
        /// <param name="width">Ширина частичного окна, которое отображает только часть изображения. Все остальные отражения, которые находятся вне этого окна, будут отсекаться с помощью Clip свойства.</param>
        /// <param name="height">Высота частичного окна отображения изображения. Подобно ширине, все изображения, что отображаются вне данного окна, будут отсекаться.</param>
        /// <param name="tBar">Панель инструментов, в которую будут добавлять свои кнопки корректоры.</param>
        /// <param name="operParams">Состояние по отношению к предыдущему запуску данного класса. Если operParams == null, значит данный класс впервые открывают для данного изображения. В operParams может монжо упаковать такую информацию, которая позволит востановить результаты предыдущего обрабтчика для этого изображения. Например, в Crop operParams будет содержать "cropRect", который содержит информацию об обрезании области изображения, предложенного пользователем на предыдущем запуске обработчика Crop.</param>
        public ImageCropper(Canvas parentCan, WriteableBitmap bit, int width, int height, ToolBar tBar, object operParams)
        {
            clipHeight = height;
            clipWidth = width;

            toolBar = tBar;

            // Устнанавливает пользовательский интерфейс. Сейчас в него входит толко две кнопки, которые будут добавлены на toolBar: "crop" и "undo".
            SetupUI();

            parentCanvas = parentCan;

            // Данный канвас позволяет отграничить изображение по ширине и высоте. Также проциирует необходимый трансформщ, чтобы отобразить изображение в полном соотвествии с его размерами.
            clipCanvas = new Canvas();
            clipCanvas.Width = width;
            clipCanvas.Height = height;
            RectangleGeometry viewClipRect = new RectangleGeometry();
            viewClipRect.Rect = new Rect(0, 0, width, height);
            // Anything drawn outside the view window, such as a scaled bitmap larger than the
            // window, is cut off here.
            clipCanvas.Clip = viewClipRect;
            parentCanvas.Children.Add(clipCanvas);
            clipCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(OnMouseLeftButtonDown);
            clipCanvas.MouseMove += new MouseEventHandler(OnMouseMove);
            clipCanvas.MouseLeftButtonUp += new MouseButtonEventHandler(OnMouseLeftButtonUp);
            clipCanvas.MouseLeave += new MouseEventHandler(OnMouseLeave);

            currBitmap = bit;

            // Изображение, которое подвергается обрезанию.
            image = new Image();
            Canvas.SetLeft (image, 0);
            Canvas.SetTop (image, 0);

            rectBrush = new SolidColorBrush(Colors.Blue);
            // Синие полоски, которые представляют границы обрезаемой области
            rects = new Rectangle[4];
            rects[UP] = new Rectangle();
            rects[LEFT] = new Rectangle();
            rects[DOWN] = new Rectangle();
            rects[RIGHT] = new Rectangle();

            // Канвас, который включает в себя изображение и границы. Данный канвас на 1:1 накладывается свверху на текущий Bitmap.
            imageClipCanvas = new Canvas();
            imageClipCanvas.Children.Add(image);
            imageClipCanvas.Children.Add(rects[UP]);
            imageClipCanvas.Children.Add(rects[RIGHT]);
            imageClipCanvas.Children.Add(rects[DOWN]);
            imageClipCanvas.Children.Add(rects[LEFT]);
            clipCanvas.Children.Add(imageClipCanvas);

            currTransform = new CompositeTransform();
            // The image and the four strips share this one transform, so the strips stay aligned
            // with the pixels they mark at any scale.
            imageClipCanvas.RenderTransform = currTransform;

            manipulationInProgres = false;

            // Определяет позицию границ в зависимости от размера текущего Bitmap. Если operParams не пусто, тогда границы помещаются в позицию, которая была до предыдущего вызова данного класса. Устанавливает трансформации для сдвижки границ и изображения
            InitBitmapDependents(operParams);
            // Устанавливает трансформацию данного канваса.
            SetTransform();

            // Устанавливает undo в null, чтобы показать, что нет более предыдущего результата работы класса. Данное кэширование позволяет вернуть предыдущий результат, если было произведено обрезание изображения, тем самым, уменьшив его.
            undoBitmap = null;
        }

        /// <summary>
        /// Resizes the strips to the current bitmap and rebuilds cropRect, from operParams or from
        /// defaults. operParams must be a double[] with at least four items in the UP, RIGHT, DOWN,
        /// LEFT order.
        /// </summary>
        private void InitBitmapDependents(object operParams)
        {
            image.Source = currBitmap;

            rects[UP].Width = currBitmap.PixelWidth;
            rects[UP].Height = rectDimension;
            rects[UP].Fill = rectBrush;
            rects[UP].Opacity = rectOpacity;
            // Each strip is first placed one strip width outside the image, then moved by its edge
            // value. That puts the up strip's bottom side on the crop line. For example, with top
            // 80 the strip covers Y 75 to 80.
            Canvas.SetTop(rects[UP], -rectDimension);
            Canvas.SetLeft(rects[UP], 0.0);
            upTransform = new CompositeTransform();
            upTransform.CenterX = 0;
            upTransform.CenterY = rectDimension;
            rects[UP].RenderTransform = upTransform;
            // The strips only move through their transforms, so a cached bitmap can be reused
            // instead of redrawn on every move.
            rects[UP].CacheMode = new BitmapCache();

            rects[LEFT].Width = rectDimension;
            rects[LEFT].Height = currBitmap.PixelHeight;
            rects[LEFT].Fill = rectBrush;
            rects[LEFT].Opacity = rectOpacity;
            Canvas.SetTop(rects[LEFT], 0.0);
            // Same scheme horizontally: the left strip's right side ends on the left crop line.
            Canvas.SetLeft(rects[LEFT], -rectDimension);
            leftTransform = new CompositeTransform();
            leftTransform.CenterX = rectDimension;
            leftTransform.CenterY = 0;
            rects[LEFT].RenderTransform = leftTransform;
            rects[LEFT].CacheMode = new BitmapCache();

            rects[DOWN].Width = currBitmap.PixelWidth;
            rects[DOWN].Height = rectDimension;
            rects[DOWN].Fill = rectBrush;
            rects[DOWN].Opacity = rectOpacity;
            // The down strip also starts at -rectDimension, so its bottom side sits on the down
            // line, just inside the crop.
            Canvas.SetTop(rects[DOWN], -rectDimension);
            Canvas.SetLeft(rects[DOWN], 0.0);
            downTransform = new CompositeTransform();
            downTransform.CenterX = 0;
            downTransform.CenterY = rectDimension;
            rects[DOWN].RenderTransform = downTransform;
            rects[DOWN].CacheMode = new BitmapCache();

            rects[RIGHT].Width = rectDimension;
            rects[RIGHT].Height = currBitmap.PixelHeight;
            rects[RIGHT].Fill = rectBrush;
            rects[RIGHT].Opacity = rectOpacity;
            Canvas.SetTop(rects[RIGHT], 0.0);
            // The right strip's right side lies on the right crop line.
            Canvas.SetLeft(rects[RIGHT], -rectDimension);
            rightTransform = new CompositeTransform();
            rightTransform.CenterX = rectDimension;
            rightTransform.CenterY = 0;
            rects[RIGHT].RenderTransform = rightTransform;
            rects[RIGHT].CacheMode = new BitmapCache();

            imageClipCanvas.Width = currBitmap.PixelWidth;
            imageClipCanvas.Height = currBitmap.PixelHeight;

            RectangleGeometry viewClipRect = new RectangleGeometry();
            viewClipRect.Rect = new Rect(0, 0, currBitmap.PixelWidth, currBitmap.PixelHeight);
            // Clipping to the bitmap hides strip parts that fall outside the image.
            imageClipCanvas.Clip = viewClipRect;

            cropRect = new double[4];
            if (operParams != null)
            {
                // Если есть запись о модификации данной копии изображения, то она востанавливается
                double[] borders = (double[])operParams;
                cropRect[UP] = borders[UP];
                cropRect[RIGHT] = borders[RIGHT];
                cropRect[DOWN] = borders[DOWN];
                cropRect[LEFT] = borders[LEFT];
            }
            else
            {
                // Иначе, отображается новая неподрезанная копия данного изображения
                cropRect[UP] = (currBitmap.PixelHeight / 10);
                cropRect[RIGHT] = (9 * currBitmap.PixelWidth / 10);
                cropRect[DOWN] = (9 * currBitmap.PixelHeight / 10);
                cropRect[LEFT] = (currBitmap.PixelWidth / 10);
            }

            // Moves the strips onto the values just set; without this they would stay at their
            // starting offsets.
            UpdateUpTransform();
            UpdateDownTransform();
            UpdateLeftTransform();
            UpdateRightTransform();
        }

        /// <summary>
        /// Результат кадрирования передаётся сразу при нажатии "crop", поэтому отдельно отправлять его не нужно.
        /// </summary>
        public override void DeliverUpdatedBitmap()
        {
            // Not applicable - cropping is done in-place.
        }

        /// <summary>
        /// Возвращает текущие границы области кадрирования
        /// </summary>
        /// <returns></returns>
        public override object GetState()
        {
            // Передает состояние кадрирования изображения. Когда вернуться к данному изображению в следующий раз, объект класса будет проинициализирован с состоянием из "cropRect"
            double[] borders = null;
            // Returns a copy, so later drags do not change a state that was already handed out.
            if (cropRect != null)
            {
                borders = new double[4];
                borders[UP] = cropRect[UP];
                borders[RIGHT] = cropRect[RIGHT];
                borders[DOWN] = cropRect[DOWN];
                borders[LEFT] = cropRect[LEFT];
            }

            return borders;
        }
        /// <summary>
        /// Удобный интерфейс. Добавляет кнопки "crop" и "undo" на панель инструментов.
        /// </summary>
        private void SetupUI()
        {
            toolBar.AddCaptionedButton("/icons/crop.png", "crop", OnCropClick);
            toolBar.AddCaptionedButton("/icons/undo.png", "undo", OnUndoClick);
        }

        /// <summary>
        /// Устанавливает трансформацию на текущий Bitmap.
        /// </summary>
        private void SetTransform()
        {
            // Fits the whole bitmap into the view window, keeping the aspect ratio and centering
            // along the spare axis. For a 480 x 800 window and a 1000 x 800 bitmap: scaleX 0.48,
            // scaleY 1, scale 0.48, and translateY (800 - 384) / 2 = 208.
            int width = currBitmap.PixelWidth;
            int height = currBitmap.PixelHeight;
            double proportionX = (double)clipWidth / width;
            double proportionY = (double)clipHeight / height;

            double scale = proportionX;
            double translateX = 0.0;
            double translateY = (clipHeight - scale * height) / 2.0;

            // The smaller ratio wins, so the bitmap never goes past the window. The image is
            // centered horizontally instead.
            if (proportionY < proportionX)
            {
                scale = proportionY;
                translateX = (clipWidth - scale * width) / 2.0;
                translateY = 0.0;
            }
            currTransform.ScaleX = scale;
            currTransform.ScaleY = scale;
            currTransform.TranslateX = translateX;
            currTransform.TranslateY = translateY;
        }

        /// <summary>
        /// Обработчик нажатия на кнопку "undo". Возвращает результат обрезания до изменения.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUndoClick(object sender, RoutedEventArgs e)
        {
            // Only one step can be undone: undoBitmap is cleared, so a second undo does nothing
            // until the next crop.
            if (undoBitmap != null)
            {
                // Можно выполнить откат последнего обрезания
                currBitmap = undoBitmap;
                undoBitmap = null;
                // Установка cropRect к null значит, что данное изображение не было обрезано
                cropRect = null;
                // Определяет позицию границ в зависимости от размера текущего Bitmap
                InitBitmapDependents(null);
                // Устанавливает трансформацию данного канваса.
                SetTransform();

                // Оповещает подписчиков (клиентские классы, которые подписчивались на данное оповещение) о изменении Bitmap
                RaiseProcessedEvent(currBitmap);
            }
        }

        /// <summary>
        /// Обработчик нажатия на кнопку "вырезать". Сохраняет изображение перед обрезанием и обрезает его.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCropClick(object sender, RoutedEventArgs e)
        {
            if (cropRect != null)
            {
                // Если имеет место быть обрезка, тогда currBitmap записывается в undoBitmap. В дальнейшем из-за вызова метода CropBitmap, currBitmap уменьшается, поэтому нет возможности обратиться к изображению до обрезания, если не записать его в кэшэ.
                undoBitmap = currBitmap;
                currBitmap = CropBitmap(currBitmap, cropRect);
                cropRect = null;
                // The cropped bitmap gets a new default frame, measured from its own size.
                InitBitmapDependents(null);
                SetTransform();
                // Оповещает подписчиков (клиентские классы, которые подписчивались на данное оповещение) о изменении Bitmap
                RaiseProcessedEvent(currBitmap);
            }
        }
        /* Обрабочики для событий мыши */

        /// <summary>
        /// При выходе мыши с канвас, ручное обрезание бытует остановленно.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (manipulationInProgres)
            {
                // End crop modification
                EndCropCorrection();
                manipulationInProgres = false;
            }

        }

        /// <summary>
        /// Ручное обрезание бытует остановленно, когда был перехвачен сигнал о том, что пользователь отпустил левую кнопку мыши.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (manipulationInProgres)
            {
                // End crop modification
                EndCropCorrection();
                manipulationInProgres = false;
            }
        }

        /// <summary>
        /// Обработчик, который перехватывает перемещения мыши.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (manipulationInProgres)
            {
                // Реалтаймовое изменение позиции границы обрезания в соотвествии с перемещением мыши
                UpdateCropCorrection(e.GetPosition (clipCanvas).X, e.GetPosition (clipCanvas).Y);
            }
        }

        /// <summary>
        /// Начало ручной (с помощью мыши) корректировки обрезания. Коректировка начинается с тех границ, которые ближе всего к моменту нажания левой кнопки мыши.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Set before StartCropCorrection so that moves arriving right after the press are
            // already handled.
            manipulationInProgres = true;
            StartCropCorrection(e.GetPosition (clipCanvas).X, e.GetPosition (clipCanvas).Y);
        }

        /// <summary>
        /// Начало корректировки. Устанавливает корректируемую изменяемую рамку, границей которой будет считаться изображения послу обрезания.
        /// </summary>
        /// <param name="mousePointX">X-координата курсора мыши в момент нажатия на левую кнопку мыши</param>
        /// <param name="mousePointY">Y-координата курсора мыши в момент нажатия на левую кнопку мыши</param>
        private void StartCropCorrection(double mousePointX, double mousePointY)
        {
            // Конвертация экранных координат курсора в координаты изображения
            double mouseX = (mousePointX - currTransform.TranslateX) / currTransform.ScaleX;
            double mouseY = (mousePointY - currTransform.TranslateY) / currTransform.ScaleY;
            mouseDown.X = mouseX;
            mouseDown.Y = mouseY;

            // Определение близжайщей к точке начала мыши границы
            double minDiff = Math.Abs(cropRect[UP] - mouseY);
            correctionSide = UP;
            originalValue = cropRect[correctionSide];
            if (Math.Abs(cropRect[DOWN] - mouseY) < minDiff)
            {
                minDiff = Math.Abs(cropRect[DOWN] - mouseY);
                correctionSide = DOWN;
                originalValue = cropRect[correctionSide];
            }
            if (Math.Abs(cropRect[RIGHT] - mouseX) < minDiff)
            {
                minDiff = Math.Abs(cropRect[RIGHT] - mouseX);
                correctionSide = RIGHT;
                originalValue = cropRect[correctionSide];
            }
            if (Math.Abs(cropRect[LEFT] - mouseX) < minDiff)
            {
                minDiff = Math.Abs(cropRect[LEFT] - mouseX);
                correctionSide = LEFT;
                originalValue = cropRect[correctionSide];
            }

            // Выбранная корректируемая грань обрезания окрашивается в красный цвет
            rects[correctionSide].Fill = new SolidColorBrush(Colors.Red);
        }


        /// <summary>
        /// Обновление трансформации для выбранной границы обрезания и установка новых значений, чтобы отобразить новую область обрезания на изображении.
        /// </summary>
        /// <param name="mousePointX">Новая X-координата дляграницы обрезания</param>
        /// <param name="mousePointY">Новая Y-координата для границы обрезания</param>
        private void UpdateCropCorrection(double mousePointX, double mousePointY)
        {
            // Same screen-to-bitmap conversion as in StartCropCorrection, so the offset is
            // measured in bitmap pixels.
            double mouseX = (mousePointX - currTransform.TranslateX) / currTransform.ScaleX;
            double mouseY = (mousePointY - currTransform.TranslateY) / currTransform.ScaleY;

            // Проверка на выход за границы изображения
            switch (correctionSide)
            {
                case UP:
                    double newTop = originalValue + (mouseY - mouseDown.Y);
                    // The top cannot go above rectDimension, which keeps the whole up strip inside
                    // the clipped image.
                    if (newTop < rectDimension)
                        newTop = rectDimension;
                    // Moves that would bring the top within 10 pixels of the bottom are dropped
                    // and the edge stays where it was, so the frame cannot shrink below 10 pixels
                    // or flip.
                    if (newTop <= cropRect[DOWN] - 10)
                    {
                        cropRect[correctionSide] = newTop;
                        UpdateUpTransform();
                    }
                    break;

                case RIGHT:
                    double newRight = originalValue + (mouseX - mouseDown.X);
                    // PixelWidth - 1 is the last column index. CropBitmap treats both edges as
                    // inclusive.
                    if (newRight > currBitmap.PixelWidth - 1)
                        newRight = currBitmap.PixelWidth - 1;
                    if (newRight >= cropRect[LEFT] + 10)
                    {
                        cropRect[correctionSide] = newRight;
                        UpdateRightTransform();
                    }
                    break;

                case DOWN:
                    double newDown = originalValue + (mouseY - mouseDown.Y);
                    // PixelHeight - 1 is the last row index.
                    if (newDown > currBitmap.PixelHeight - 1)
                        newDown = currBitmap.PixelHeight - 1;
                    if (newDown >= cropRect[UP] + 10)
                    {
                        cropRect[correctionSide] = newDown;
                        UpdateDownTransform();
                    }
                    break;

                case LEFT:
                    double newLeft = originalValue + (mouseX - mouseDown.X);
                    // Same limit as for the top: the left strip stays fully visible.
                    if (newLeft < rectDimension)
                        newLeft = rectDimension;
                    if (newLeft <= cropRect[RIGHT] - 10)
                    {
                        cropRect[correctionSide] = newLeft;
                        UpdateLeftTransform();
                    }
                    break;
            }
        }

        /// <summary>
        /// Конец корректировки. Устанавливает корректируемую изменяемую рамку в начальный цвет.
        /// </summary>
        private void EndCropCorrection()
        {
            // Uses correctionSide from the last press. This method is only called while a drag is
            // in progress.
            rects[correctionSide].Fill = rectBrush;
        }

        private void UpdateUpTransform()
        {
            upTransform.TranslateY = cropRect[UP];
        }

        private void UpdateDownTransform()
        {
            downTransform.TranslateY = cropRect[DOWN];
        }

        private void UpdateLeftTransform()
        {
            leftTransform.TranslateX = cropRect[LEFT];
        }

        private void UpdateRightTransform()
        {
            rightTransform.TranslateX = cropRect[RIGHT];
        }

        /// <summary>
        /// Обрезает изображение с учетом координат области обрезания
        /// </summary>
        /// <param name="bitmap">Начальное изображение</param>
        /// <param name="rectBorders">Обрезаемая область</param>
        /// <returns>Обрезанное изображение</returns>
        private WriteableBitmap CropBitmap(WriteableBitmap bitmap, double[] rectBorders)
        {
            // Edges are inclusive, so 1 is added. For left 100 and right 900 the width is 801. The
            // cast drops fractional drag positions.
            int newWidth = (int)(rectBorders[RIGHT] - rectBorders[LEFT] + 1);
            int newHeight = (int)(rectBorders[DOWN] - rectBorders[UP] + 1);
            Canvas cropDrawCanvas = new Canvas();
            cropDrawCanvas.Width = newWidth;
            cropDrawCanvas.Height = newHeight;
            RectangleGeometry viewClipRect = new RectangleGeometry();
            viewClipRect.Rect = new Rect(0, 0, newWidth, newHeight);
            cropDrawCanvas.Clip = viewClipRect;

            Image cropImage = new Image();
            cropImage.Source = bitmap;
            cropDrawCanvas.Children.Add(cropImage);
            // The source is shifted so that the crop's top-left pixel lands at the canvas origin.
            // The clip and the target bitmap size keep only the frame.
            Canvas.SetTop(cropImage, -rectBorders[UP]);
            Canvas.SetLeft(cropImage, -rectBorders[LEFT]);

            // The target is allocated at the crop size, so Render keeps only that area.
            WriteableBitmap cropBitmap = new WriteableBitmap(newWidth, newHeight);
            cropBitmap.Render(cropDrawCanvas, null);
            // Invalidate is needed before the rendered pixels are shown.
            cropBitmap.Invalidate();

            return cropBitmap;
        }

    }
}
