/*
 * Locates four corners of a roughly axis-aligned quadrilateral in a packed-RGB bitmap.
 * DetectVertices runs the pipeline: it downsamples to gray, applies Sobel only within belts along
 * the borders, thresholds the result into voting points, and accumulates them in a Hough space
 * limited to small tilts. Near-vertical sides reuse the horizontal code by swapping row and column
 * in the votes, then undoing the swap on the angle. The strongest line in each half of the ro
 * range becomes a side, poorly supported sides are replaced by the bitmap border, and the side
 * intersections are scaled back to input coordinates.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DetectTetragon
{
    /// <summary>
    /// Row-major pixel grid: the pixel at (col, row) lives at index row * Width + col, and the
    /// array is allocated once with Width * Height elements.
    /// </summary>
    public class SimpleBitmap<T>
    {
        private T[] _pixels;
        private int _width;
        private int _height;

        public SimpleBitmap(int w, int h)
        {
            _width = w;
            _height = h;
            _pixels = new T[w * h];
        }

        public T[] Pixels
        {
            get { return _pixels; }
        }

        public int Height
        {
            get { return _height; }
        }

        public int Width
        {
            get { return _width; }
        }
    }

    /// <summary>
    /// Line in Hesse normal form x * cos(theta) + y * sin(theta) = ro. In the detector, ro often
    /// holds an accumulator column index rather than a distance until the matching roMin is added
    /// back.
    /// </summary>
    internal class TDPolarLine
    {
        public double ro;
        public double theta;

        public TDPolarLine()
        {
            ro = 0.0;
            theta = 0.0;
        }

        public TDPolarLine(double r, double th)
        {
            ro = r;
            theta = th;
        }

    }

    /// <summary>
    /// Line as y = k * x + b. An infinite b marks a vertical line x = ro, which
    /// GetIntersectionPoint handles from the polar form instead.
    /// </summary>
    internal class TDLine
    {
        public double k;
        public double b;

        public TDLine()
        {
            k = 0.0;
            b = 0.0;
        }
    }

    public class TetragonDetector
    {
        /// <summary>
        /// Static, so each constructor call replaces the options for every instance of the
        /// detector.
        /// </summary>
        private static ILoggingOptions _loggingOptions;

        public TetragonDetector(ILoggingOptions lo)
        {
            _loggingOptions = lo;
        }

        #region Predefined settings

        /// <summary>
        /// Indices into the three-byte scratch array used when unpacking a 0xRRGGBB pixel; they do
        /// not change the bit shifts.
        /// </summary>
        private static byte RED = 2, GREEN = 1, BLUE = 0;
        /// <summary>
        /// Downsampling target: the scale factor Width / 400 + 1 always leaves each side below 400
        /// pixels, e.g. 1000 wide gives factor 3 and 333 pixels.
        /// </summary>
        private static int _maxBitmapSize = 400;

        // Searching parameters 
        private static double MAX_SUPPORTED_ANGLE = 0.2;
        /// <summary>
        /// Together with MAX_SUPPORTED_ANGLE this sets the Hough angle grid: tilts from -0.2 to
        /// +0.2 radians in 0.01 steps, one accumulator row per step, with tilt zero in the middle
        /// row.
        /// </summary>
        private static double ANGLE_STEP = 0.01; 

        // Math constants
        private static double PI = 3.1415926;
        private static double DEGREES_IN_PI_RADIANS = 180.0;
        /// <summary>
        /// A pixel votes only if its edge magnitude is above this fraction of the strongest signed
        /// response in its belt, e.g. a belt maximum of 400 gives a threshold of 100.
        /// </summary>
        private static double _votesThresholdPerc = 0.25;

        /// <summary>
        /// Fraction of the height (horizontal sides) or width (vertical sides) searched from each
        /// border; with 200 rows the top belt covers rows 1..59 and the bottom belt rows 139..198.
        /// </summary>
        private static double _searchBeltPerc = 0.3;
        #endregion

        #region Public methods

        /// <summary>
        /// Returns the corners as top-left, top-right, bottom-right, bottom-left, in the
        /// coordinates of the input bitmap. The horizontal and vertical passes share only the
        /// grayscale image; each keeps its own roMin because their accumulators differ in size.
        /// </summary>
        public List<Point> DetectVertices(SimpleBitmap<int> bitmapRgb)
        {
            List<Point> vertices = new List<Point>();

            // Step # 1. Prepare the bitmap: calculate rows and columns

            int scaleFactor = 0;
            // scaleFactor is written by the call and reused at the end to map ro back to full
            // resolution.
            SimpleBitmap<byte> gs = CreateScaledGSBitmap(bitmapRgb, ref scaleFactor);

            // Step # 2. Calculate edge maps
            short maxEdgeUp = 0;
            short maxEdgeDown = 0;
            // Horizontal-edge map, nonzero only in the top and bottom belts; maxEdgeUp and
            // maxEdgeDown are each belt's largest signed response.
            SimpleBitmap<short> edgeMap = CalcSobelHorz(gs, ref maxEdgeUp, ref maxEdgeDown);

            List<Point> votes = CollectVotes(edgeMap, maxEdgeUp, maxEdgeDown);

            int minRo = 0;
            // Votes are (x, y), so width and height are passed as they are; minRo comes back as
            // the ro of accumulator column 0.
            SimpleBitmap<short> houghTransformAcc = HoughTransform(edgeMap.Width, edgeMap.Height, votes, ref minRo);

            OutputDebugImage(houghTransformAcc, DbgOutImage.HOUGH_HORZ);

            short maxEdgeLeft = 0;
            short maxEdgeRight = 0;
            SimpleBitmap<short> edgeMapVert = CalcSobelVert(gs, ref maxEdgeLeft, ref maxEdgeRight);

            // Vertical-side votes come back transposed as (row, col), so the same Hough code
            // treats a near-vertical side as near-horizontal.
            List<Point> votesVert = CollectVotesInverse(edgeMapVert, maxEdgeLeft, maxEdgeRight);

            int minRoVert = 0;
            // Width and height are swapped here to match the transposed votes.
            SimpleBitmap<short> houghTransformVertAcc = HoughTransform(edgeMapVert.Height, edgeMapVert.Width, votesVert, ref minRoVert);

            OutputDebugImage(houghTransformVertAcc, DbgOutImage.HOUGH_VERT);


            TDPolarLine polarLineUp = new TDPolarLine();
            TDPolarLine polarLineDown = new TDPolarLine();
            short upLineScore = 0;
            short downLineScore = 0;
            // Writes accumulator column indexes into ro, not distances; the best peak left of the
            // middle column is the top side, and right of it the bottom side.
            GetLines(houghTransformAcc, ref polarLineUp, ref polarLineDown, ref upLineScore, ref downLineScore);

            //	Get lines
            TDPolarLine polarLineLeft = new TDPolarLine();
            TDPolarLine polarLineRight = new TDPolarLine();
            short leftLineScore = 0;
            short rightLineScore = 0;
            // On the transposed accumulator, the lower half of the columns gives the left side and
            // the upper half the right side.
            GetLines(houghTransformVertAcc, ref polarLineLeft, ref polarLineRight, ref leftLineScore, ref rightLineScore);


            // May overwrite any of the four polar lines in place with a bitmap border, which is
            // why it must run before the lines are rescaled.
            CalculateConfidence(polarLineUp, polarLineDown, polarLineLeft, polarLineRight, upLineScore, downLineScore, leftLineScore, rightLineScore,
                minRo, minRoVert, gs.Width, gs.Height);

            // Back to the original form
            polarLineUp.ro += minRo;
            // Adding minRo first turns the column index into a distance in the downsampled bitmap;
            // scaling by the factor then maps it to full size, and half a factor (integer
            // division) is added. With minRo -67, column 100 and factor 3: 100 - 67 = 33, times 3
            // is 99, plus 1 is 100.
            polarLineUp.ro *= scaleFactor;
            polarLineUp.ro += scaleFactor / 2;

            polarLineDown.ro += minRo;
            polarLineDown.ro *= scaleFactor;
            polarLineDown.ro += scaleFactor / 2;


            polarLineLeft.ro += minRoVert;
            polarLineLeft.ro *= scaleFactor;
            polarLineLeft.ro += scaleFactor / 2;
            // Undo the transpose: row * cos(t) + col * sin(t) = ro is the same line as x *
            // cos(PI/2 - t) + y * sin(PI/2 - t) = ro, so vertical sides end up with theta near
            // zero.
            polarLineLeft.theta = PI / 2 - polarLineLeft.theta;

            polarLineRight.ro += minRoVert;
            polarLineRight.ro *= scaleFactor;
            polarLineRight.ro += scaleFactor / 2;
            polarLineRight.theta = PI / 2 - polarLineRight.theta;
            // Lines in Cartesian form: y = k * x + b

            // we should do some extra math for special cases
            TDLine lineUp = ConvertPolarToCartesianHorz(polarLineUp);
            TDLine lineDown = ConvertPolarToCartesianHorz(polarLineDown);

            // Vertical sides need the separate conversion: their theta near zero makes the slope
            // large, and at exactly zero b is set to infinity.
            TDLine lineLeft = ConvertPolarToCartesianVert(polarLineLeft);
            TDLine lineRight = ConvertPolarToCartesianVert(polarLineRight);

            // Each corner takes a horizontal side first; that side's b is finite since its theta
            // stays near PI/2, so only the vertical side can reach the infinite-b branch.
            Point p_0_0 = GetIntersectionPoint(lineUp, polarLineUp, lineLeft, polarLineLeft);
            Point p_0_W = GetIntersectionPoint(lineUp, polarLineUp, lineRight, polarLineRight);
            Point p_H_W = GetIntersectionPoint(lineDown, polarLineDown, lineRight, polarLineRight);
            Point p_H_0 = GetIntersectionPoint(lineDown, polarLineDown, lineLeft, polarLineLeft);

            // There is a good chance that this function will enable auto-crop
            // It will return 4 points of intersecting lines to help choose bounding rectangle
            vertices.Add(p_0_0);
            vertices.Add(p_0_W);
            vertices.Add(p_H_W);
            vertices.Add(p_H_0);

            return vertices;
        }

        /// <summary>
        /// Tests each side's Hough score against the length of that side between the current
        /// corners, working in downsampled coordinates. A score below 70% of the length replaces
        /// the line with a bitmap border and zeroes the score, so that side is never tested again.
        /// The else-if chain changes at most one side per pass and the loop reruns with the new
        /// corners, so it ends after at most five passes. Changes land on the caller's line
        /// objects; the scores are local copies.
        /// </summary>
        private void CalculateConfidence(TDPolarLine polarLineUp, TDPolarLine polarLineDown,
            TDPolarLine polarLineLeft, TDPolarLine polarLineRight, short upLineScore, short downLineScore,
            short leftLineScore, short rightLineScore, int roMinHorz, int roMinVert, int width, int height)
        {

            bool needToProceed = true;

            while (needToProceed)
            {
                needToProceed = false;

                //	Get intersection points
                TDPolarLine polarLineUp_1 = new TDPolarLine(polarLineUp.ro + roMinHorz, polarLineUp.theta);
                TDPolarLine polarLineDown_1 = new TDPolarLine(polarLineDown.ro + roMinHorz, polarLineDown.theta);
                // Mirrors DetectVertices: adds roMin back and undoes the transposition of the
                // vertical angles, but without scaling, since the scores were counted in the
                // downsampled bitmap.
                TDPolarLine polarLineLeft_1 = new TDPolarLine(polarLineLeft.ro + roMinVert, (PI / 2) - polarLineLeft.theta);
                TDPolarLine polarLineRight_1 = new TDPolarLine(polarLineRight.ro + roMinVert, (PI / 2) - polarLineRight.theta);

                TDLine lineUp = ConvertPolarToCartesianHorz(polarLineUp_1);
                TDLine lineDown = ConvertPolarToCartesianHorz(polarLineDown_1);
                TDLine lineLeft = ConvertPolarToCartesianVert(polarLineLeft_1);
                TDLine lineRight = ConvertPolarToCartesianVert(polarLineRight_1);

                Point p_0_0 = GetIntersectionPoint(lineUp, polarLineUp_1, lineLeft, polarLineLeft_1);
                Point p_0_W = GetIntersectionPoint(lineUp, polarLineUp_1, lineRight, polarLineRight_1);
                Point p_H_W = GetIntersectionPoint(lineDown, polarLineDown_1, lineRight, polarLineRight_1);
                Point p_H_0 = GetIntersectionPoint(lineDown, polarLineDown_1, lineLeft, polarLineLeft_1);

                // Side lengths from corner differences along each side's main axis: top, bottom,
                // left and right, in that order.
                short sizeX = (short)(p_0_W.X - p_0_0.X);
                short sizeX2 = (short)(p_H_W.X - p_H_0.X);
                short sizeY = (short)(p_H_0.Y - p_0_0.Y);
                short sizeY2 = (short)(p_H_W.Y - p_0_W.Y);


                // The score is the number of votes on the line, so the ratio is roughly the share
                // of the side backed by edge pixels; e.g. 150 votes over a 300-pixel side is 0.5
                // and fails. A zero length gives infinity in double division and passes; a zero
                // score is never tested.
                if ((upLineScore != 0) && ((1.0 * upLineScore / sizeX) < 0.7))
                {
                    needToProceed = true;
                    upLineScore = 0;
                    // Stored as an index so that adding roMin yields ro 0 at theta PI/2, the line
                    // y = 0, which is the top border.
                    polarLineUp.ro = -roMinHorz;
                    polarLineUp.theta = PI / 2;
                }
                else if ((downLineScore != 0) && ((1.0 * downLineScore / sizeX2) < 0.7))
                {
                    needToProceed = true;
                    downLineScore = 0;
                    // After roMin is added this gives y = height - 1, the bottom row.
                    polarLineDown.ro = height - roMinHorz - 1;
                    polarLineDown.theta = PI / 2;
                }
                else if ((leftLineScore != 0) && ((1.0 * leftLineScore / sizeY) < 0.7))
                {
                    needToProceed = true;
                    leftLineScore = 0;
                    // After the vertical conversion, PI/2 - theta becomes 0 and ro becomes 0,
                    // giving the line x = 0.
                    polarLineLeft.ro = -roMinVert;
                    polarLineLeft.theta = PI / 2;
                }
                else if ((rightLineScore != 0) && ((1.0 * rightLineScore / sizeY2) < 0.7))
                {
                    needToProceed = true;
                    rightLineScore = 0;
                    // After the same conversion this gives x = width - 1, the last column.
                    polarLineRight.ro = width - roMinVert - 1;
                    polarLineRight.theta = PI / 2;
                }

            }
        }

        // Hesse normal form is (x * cosTheta + y * sinTheta == r). Represent it as (y = k * x + b)
        private TDLine ConvertPolarToCartesianHorz(TDPolarLine polarLine)
        {
            TDLine cartesianLine = new TDLine();

            // Both branches yield k = -cot(theta) and b = ro / sin(theta); e.g. theta PI/2 gives k
            // 0 and b ro, the line y = ro. Sin stays near 1 for the supported tilts, so b is
            // finite.
            if (polarLine.theta < (PI / 2))
            {
                cartesianLine.k = -Math.Tan((PI / 2) - polarLine.theta);
	            cartesianLine.b = polarLine.ro / Math.Sin(polarLine.theta);
            }
            else
            {
    	        cartesianLine.k = Math.Tan(polarLine.theta - (PI / 2));
    	        cartesianLine.b = polarLine.ro / Math.Cos(polarLine.theta - (PI / 2));
            }
            return cartesianLine;
        }

        /// <summary>
        /// Same line form for near-vertical sides, where theta is near zero and k is large; at
        /// theta exactly zero, as for a border fallback, b is set to infinity and callers treat the
        /// line as x = ro.
        /// </summary>
        private TDLine ConvertPolarToCartesianVert(TDPolarLine polarLine)
        {
            TDLine cartesianLine = new TDLine();

            if (polarLine.theta > 0.0)
            {
                // this is the correct case
                cartesianLine.k = -Math.Tan((PI / 2) - polarLine.theta);
                cartesianLine.b = polarLine.ro / Math.Sin(polarLine.theta);
            }
            else
            {
                // it's needed as Sin is not linear near to 0; at theta 0 b is infinite even for ro
                // 0, where the division would give NaN
                cartesianLine.k = Math.Tan((PI / 2) + polarLine.theta);
                cartesianLine.b = polarLine.theta == 0.0 ? double.PositiveInfinity : -polarLine.ro / Math.Sin(-polarLine.theta);
            }
            return cartesianLine;
        }

        /// <summary>
        /// Solves k1 * x + b1 = k2 * x + b2 for the crossing. When one line has infinite b, it is
        /// the vertical line x = ro of its polar form, and y comes from the other line. Coordinates
        /// are truncated toward zero to whole numbers even though Point stores doubles.
        /// </summary>
        private Point GetIntersectionPoint(TDLine line1, TDPolarLine polarLine1, TDLine line2, TDPolarLine polarLine2)
        {
            Point intersectionPoint = new Point();

            // Cartesian form can't be used to pass through zero
	        // reconstruct points from known rho, theta
            if (!double.IsInfinity(line1.b) && !double.IsInfinity(line2.b))
            {
                // practically if turned the straight line, the area will became relatively small, 
                // but we are sure that there will be no zeros
                intersectionPoint.X = (int)((line2.b - line1.b) / (line1.k - line2.k));
                // This is y = k1 * x + b1 with x substituted, rearranged over the common
                // denominator k1 - k2.
                intersectionPoint.Y = (int)((line1.k * line2.b - line2.k * line1.b) / (line1.k - line2.k));
            }
            else if (double.IsInfinity(line1.b))
            {
                // line b y = k * x + b
                // b is infinity, if we pass line x = rho, theta == 0, then y = k * rho + b?; 
                // b? is infenity
                intersectionPoint.X = (int)polarLine1.ro;
                intersectionPoint.Y = (int)(line2.k * polarLine1.ro + line2.b);
            }
            else if (double.IsInfinity(line2.b))
            {
                // similar case
                intersectionPoint.X = (int)polarLine2.ro;
                intersectionPoint.Y = (int)(line1.k * polarLine2.ro + line1.b);
            }
            return intersectionPoint;
        }

        /// <summary>
        /// Downsamples by nearest neighbour, keeping only the top-left pixel of each scaleFactor by
        /// scaleFactor block, and converts it to 8-bit gray. Example: 1000 x 600 gives factors 3
        /// and 2, the larger one (3) is used, and the result is 333 x 200. Pixels that do not fill
        /// a whole block at the right and bottom are dropped.
        /// </summary>
        private SimpleBitmap<byte> CreateScaledGSBitmap(SimpleBitmap<int> bitmapRgb, ref int scaleFactor)
        {
            // Find out the scale of the image     
            int factorWidth = bitmapRgb.Width / _maxBitmapSize + 1;
            int factorHeight = bitmapRgb.Height / _maxBitmapSize + 1;

            scaleFactor = Math.Max(factorWidth, factorHeight);

            int width = bitmapRgb.Width / scaleFactor;
            int height = bitmapRgb.Height / scaleFactor;

            #region Transform the image back from 24 bit rgb to 8 bit grey_scale

            SimpleBitmap<byte> gs = new SimpleBitmap<byte>(width, height);

            int[] pixels = bitmapRgb.Pixels;
            byte[] _pixelsGS = gs.Pixels;

            byte[] temp = new byte[3];
            for (int row = 0; row < gs.Height; row++)
            {
                for (int col = 0; col < gs.Width; col++)
                {
                    // Pixels are packed with red in bits 16-23, green in 8-15 and blue in 0-7; the
                    // byte casts keep the low 8 bits of each shift. The gray value uses weights
                    // 76, 151 and 28 over 256, so pure white gives 255 * 255 >> 8 = 254.
                    int pixel = pixels[(row * scaleFactor) * bitmapRgb.Width + (col * scaleFactor)];
                    temp[RED] = (byte)(pixel >> 16);
                    temp[GREEN] = (byte)(pixel >> 8);
                    temp[BLUE] = (byte)pixel;

                    //Gray= (0.299 * Red + 0.587 * Green + 0.114 * Blue)
                    _pixelsGS[row * gs.Width + col] = (byte)((temp[RED] * 76 + temp[GREEN] * 151 + temp[BLUE] * 28) >> 8);
                }
            }

            #endregion

            OutputDebugImage(gs, DbgOutImage.GS);
            return gs;
        }


        /// <summary>
        /// Vertical-gradient Sobel (row below minus row above, weights 1, 2, 1) over the top and
        /// bottom belts only; every other cell, including the first and last columns, keeps the
        /// default 0. The map stores magnitudes, while maxEdgeUp and maxEdgeDown track the signed
        /// value, so they follow the strongest darker-above, brighter-below response. Sums reach at
        /// most 4 * 255 = 1020 in magnitude and fit in a short.
        /// </summary>
        private SimpleBitmap<short> CalcSobelHorz(SimpleBitmap<byte> gsBitmap, ref short maxEdgeUp, ref short maxEdgeDown)
        {
            SimpleBitmap<short> edgeMap = new SimpleBitmap<short>(gsBitmap.Width, gsBitmap.Height);

            byte[] inPixels = gsBitmap.Pixels;
            short[] outPixels = edgeMap.Pixels;

            short maxEdge = 0;

            int searchBeltEdge = (int)(gsBitmap.Height * _searchBeltPerc);
            for (int row = 1; row < searchBeltEdge; row++)
            {
                int rowAbove = (row - 1) * gsBitmap.Width;
                int rowBelow = (row + 1) * gsBitmap.Width;
                int shift = row * gsBitmap.Width;

                for (int col = 1; col < gsBitmap.Width - 1; col++)
                {
                    // Horizontal component of the matrix
                    short edge = (short)(-inPixels[rowAbove + col - 1] - 2 * inPixels[rowAbove + col] - inPixels[rowAbove + col + 1]
                            + inPixels[rowBelow + col - 1] + 2 * inPixels[rowBelow + col] + inPixels[rowBelow + col + 1]);

                    outPixels[shift + col] = (short)Math.Abs(edge);

                    if (edge > maxEdge)
                        maxEdge = edge;
                }
            }
            maxEdgeUp = maxEdge;
            maxEdge = 0;

            // The bottom belt mirrors the top: with 200 rows and a belt of 60 it covers rows
            // 139..198, stopping one row early so rowBelow stays inside.
            for (int row = gsBitmap.Height - 1 - searchBeltEdge; row < gsBitmap.Height - 1; row++)
            {
                int rowAbove = (row - 1) * gsBitmap.Width;
                int rowBelow = (row + 1) * gsBitmap.Width;
                int shift = row * gsBitmap.Width;

                for (int col = 1; col < gsBitmap.Width - 1; col++)
                {
                    // Horizontal component of the matrix
                    short edge = (short)(-inPixels[rowAbove + col - 1] - 2 * inPixels[rowAbove + col] - inPixels[rowAbove + col + 1]
                        + inPixels[rowBelow + col - 1] + 2 * inPixels[rowBelow + col] + inPixels[rowBelow + col + 1]);

                    outPixels[shift + col] = (short)Math.Abs(edge);

                    if (edge > maxEdge)
                        maxEdge = edge;
                }
            }
            maxEdgeDown = maxEdge;

            OutputDebugImage(edgeMap, DbgOutImage.SOBEL_HORZ);
            return edgeMap;
        }

        /// <summary>
        /// Horizontal-gradient Sobel (right column minus left column) over the left and right belts
        /// of every inner row, mirroring CalcSobelHorz with rows and columns swapped, including the
        /// signed maxima.
        /// </summary>
        private SimpleBitmap<short> CalcSobelVert(SimpleBitmap<byte> gsBitmap, ref short maxEdgeLeft, ref short maxEdgeRight)
        {
            SimpleBitmap<short> edgeMap = new SimpleBitmap<short>(gsBitmap.Width, gsBitmap.Height);

            short maxEdge = 0;
            byte[] inPixels = gsBitmap.Pixels;
            short[] outPixels = edgeMap.Pixels;

            int searchBeltEdge = (int)(gsBitmap.Width * _searchBeltPerc);
            for (int row = 1; row < gsBitmap.Height - 1; row++)
            {
                int rowAbove = (row - 1) * gsBitmap.Width;
                int rowBelow = (row + 1) * gsBitmap.Width;
                int shift = row * gsBitmap.Width;

                for (int col = 1; col < searchBeltEdge; col++)
                {
                    // Horizontal component of the matrix
                    short edge = (short)(-inPixels[rowAbove + col - 1] - 2 * inPixels[shift + col - 1] - inPixels[rowBelow + col - 1]
                        + inPixels[rowAbove + col + 1] + 2 * inPixels[shift + col + 1] + inPixels[rowBelow + col + 1]);

                    outPixels[shift + col] = (short)Math.Abs(edge);

                    if (edge > maxEdge)
                        maxEdge = edge;
                }
            }
            maxEdgeLeft = maxEdge;
            maxEdge = 0;
            for (int row = 1; row < gsBitmap.Height - 1; row++)
            {
                int rowAbove = (row - 1) * gsBitmap.Width;
                int rowBelow = (row + 1) * gsBitmap.Width;
                int shift = row * gsBitmap.Width;

                // The right belt starts searchBeltEdge + 1 columns from the right edge and stops
                // before the last column so col + 1 stays inside.
                for (int col = gsBitmap.Width - 1 - searchBeltEdge; col < gsBitmap.Width - 1; col++)
                {
                    // Horizontal component of the matrix
                    short edge = (short)(-inPixels[rowAbove + col - 1] - 2 * inPixels[shift + col - 1] - inPixels[rowBelow + col - 1]
                        + inPixels[rowAbove + col + 1] + 2 * inPixels[shift + col + 1] + inPixels[rowBelow + col + 1]);

                    outPixels[shift + col] = (short)Math.Abs(edge);

                    if (edge > maxEdge)
                        maxEdge = edge;
                }
            }
            maxEdgeRight = maxEdge;

            OutputDebugImage(edgeMap, DbgOutImage.SOBEL_VERT);
            return edgeMap;
        }

        /// <summary>
        /// Turns edge magnitudes into (x, y) voting points, scanning the same cells CalcSobelHorz
        /// filled. Each belt uses its own threshold, and the comparison is strict, so with a belt
        /// maximum of 0 any nonzero magnitude votes.
        /// </summary>
        private List<Point> CollectVotes(SimpleBitmap<short> edgeMap, short maxEdgeUp, short maxEdgeDown)
        {
            short[] inPixels = edgeMap.Pixels;
            short maxEdge = (short)(maxEdgeUp * _votesThresholdPerc);
            List<Point> votingPoints = new List<Point>();

            int searchBeltWidth = (int)(edgeMap.Height * _searchBeltPerc);

            for (int row1 = 1; row1 < searchBeltWidth; row1++)
            {
                // shift starts at column 1 of the row and advances with col1, so it always equals
                // row1 * Width + col1.
                int shift = row1 * edgeMap.Width + 1;
                for (int col1 = 1; col1 < edgeMap.Width - 1; col1++)
                {
                    if (inPixels[shift] > maxEdge)
                        votingPoints.Add(new Point(col1, row1));
                    shift++;
                }
            }

            maxEdge = (short)(maxEdgeDown * _votesThresholdPerc);

            for (int row2 = edgeMap.Height - 1 - searchBeltWidth; row2 < edgeMap.Height - 1; row2++)
            {
                int shift = row2 * edgeMap.Width + 1;
                for (int col2 = 1; col2 < edgeMap.Width - 1; col2++)
                {
                    if (inPixels[shift] > maxEdge)
                        votingPoints.Add(new Point(col2, row2));
                    shift++;
                }
            }

            OutputVotesDbg(votingPoints, edgeMap.Width, edgeMap.Height, DbgOutImage.VOTES_HORZ);

            return votingPoints;
        }

        /// <summary>
        /// Same thresholding for the left and right belts, but each point is stored as (row, col),
        /// transposing the votes so HoughTransform sees near-vertical sides as near-horizontal
        /// ones.
        /// </summary>
        private List<Point> CollectVotesInverse(SimpleBitmap<short> edgeMap, short maxEdgeLeft, short maxEdgeRight)
        {
            short[] inPixels = edgeMap.Pixels;
            short maxEdge = (short)(maxEdgeLeft * _votesThresholdPerc);
            List<Point> votingPoints = new List<Point>();

            int searchBeltWidth = (int)(edgeMap.Width * _searchBeltPerc);

            for (int row1 = 1; row1 < edgeMap.Height - 1; row1++)
            {
                int shift = row1 * edgeMap.Width + 1;
                for (int col1 = 1; col1 < searchBeltWidth; col1++)
                {
                    if (inPixels[shift] > maxEdge)
                        votingPoints.Add(new Point(row1, col1));
                    shift++;
                }
            }

            maxEdge = (short)(maxEdgeRight * _votesThresholdPerc);

            for (int row2 = 1; row2 < edgeMap.Height - 1; row2++)
            {
                // Begins at the first column of the right belt, matching the start value of col2.
                int shift = row2 * edgeMap.Width + edgeMap.Width - 1 - searchBeltWidth;
                for (int col2 = edgeMap.Width - 1 - searchBeltWidth; col2 < edgeMap.Width - 1; col2++)
                {
                    if (inPixels[shift] > maxEdge)
                        votingPoints.Add(new Point(row2, col2));
                    shift++;
                }
            }
            OutputVotesDbg(votingPoints, edgeMap.Width, edgeMap.Height, DbgOutImage.VOTES_VERT);

            return votingPoints;
        }

        /// <summary>
        /// Accumulates votes into a grid with one row per tilt and one column per integer ro, where
        /// column = ro - roMin. With a = offset * ANGLE_STEP, row centerLine holds tilt 0 (ro = y),
        /// row centerLine + offset holds ro = y * cos(a) - x * sin(a) (Hesse theta PI/2 + a), and
        /// row centerLine - offset holds ro = y * cos(a) + x * sin(a) (theta PI/2 - a). width and
        /// height describe the voters' coordinate space.
        /// </summary>
        private SimpleBitmap<short> HoughTransform(int width, int height, List<Point> votingPoints, ref int roMin)
        {

            // Find extremums for Ro
            roMin = (int)(-width * Math.Sin(MAX_SUPPORTED_ANGLE)) - 1;

            // Find max intersection line size
            int roMax = (int)(width * Math.Sin(MAX_SUPPORTED_ANGLE) + height * Math.Cos(MAX_SUPPORTED_ANGLE)) + 1;

            // Worked ro range for a 333 x 200 space: roMin = (int)(-66.16) - 1 = -67 and roMax =
            // (int)(66.16 + 196.01) + 1 = 263, giving 331 columns; roMin bounds y * cos(a) - x *
            // sin(a) from below.
            int thetaMax = (int)(2 * (MAX_SUPPORTED_ANGLE) / ANGLE_STEP) + 1;

            // Let's create hough space accumulation map
            // So we will know N different options in total.: where + 1 is for theta == 0.0
            // By ro = r * cos(theta) + r * sin(theta) formula
            // We need to represent registered voters over 2d space of: < Ro, Theta > 

            // Need to add some padding for theta
            SimpleBitmap<short> houghTransformAcc = new SimpleBitmap<short>(-roMin + roMax + 1, thetaMax);


            short[] inPixels = houghTransformAcc.Pixels;

            // Step 1. Find the center line constituents: pointing directly up or down

            int centerLine = (int)(MAX_SUPPORTED_ANGLE / ANGLE_STEP);
            int shift = centerLine * houghTransformAcc.Width;

            for (int vp = 0; vp < votingPoints.Count; vp++)
            {
                // Tilt 0 gives ro = y directly; Y is a whole number, so the cast is exact.
                inPixels[shift + (int)votingPoints[vp].Y - roMin]++;
            }

            // Step 2. Find all lines down from the center +delta and up from the center -delta
            double _angle = 0.0;
            // Also we need to exclude the zero center degree here once more

            for (int offset = 1; offset <= centerLine; offset++)
            {
                _angle += ANGLE_STEP;

                int shiftUpLine = (centerLine + offset) * houghTransformAcc.Width;
                int shiftDownLine = (centerLine - offset) * houghTransformAcc.Width;

                // Sin and cos are computed once per tilt and reused for every voter.
                double sin = Math.Sin(_angle);
                double cos = Math.Cos(_angle);

                for (int i = 0; i < votingPoints.Count; i++)
                {
                    // The casts truncate toward zero, so ro 12.7 lands in column 12 - roMin and
                    // -3.4 in column -3 - roMin.
                    int ro_d = (int)(votingPoints[i].Y * cos + votingPoints[i].X * sin);
                    int ro_u = (int)(votingPoints[i].Y * cos - votingPoints[i].X * sin );

                    inPixels[shiftUpLine + ro_u - roMin]++;
                    inPixels[shiftDownLine + ro_d - roMin]++;
                }
            }

            return houghTransformAcc;
        }

        /// <summary>
        /// Finds the single strongest accumulator cell in the left half of the columns and in the
        /// right half, returning ro as a column index and theta as PI/2 plus the row's offset from
        /// the middle row times ANGLE_STEP. With 331 columns the split is at column 165, which is
        /// ro 98 for roMin -67. The comparison is strict, so ties keep the first cell in row-major
        /// order; an empty half leaves score 0, ro 0 and row 0.
        /// </summary>
        private static void GetLines(SimpleBitmap<short> houghAcc, ref TDPolarLine polarLineUp, ref TDPolarLine polarLineDown, ref short upLineScore, ref short downLineScore)
        {
            int maxLineRo = 0, maxLineTheta = 0;
            short maxLineVotes = 0;
            int shift = 0;
            for (int row1 = 0; row1 < houghAcc.Height; row1++)
            {
                for (int col1 = 0; col1 < houghAcc.Width / 2; col1++)
                {
                    if (houghAcc.Pixels[shift] > maxLineVotes)
                    {
                        maxLineVotes = houghAcc.Pixels[shift];
                        maxLineRo = col1;
                        maxLineTheta = row1;
                    }
                    shift++;
                }
                // Jumps to the start of the next row, skipping the right half.
                shift = (row1 + 1) * houghAcc.Width;
            }
            polarLineUp.ro = maxLineRo;
            polarLineUp.theta = (PI / 2) + (maxLineTheta - houghAcc.Height / 2) * ANGLE_STEP;

            upLineScore = maxLineVotes;

            maxLineRo = 0;
            maxLineTheta = 0;
            maxLineVotes = 0;
            shift = houghAcc.Width / 2;
            for (int row2 = 0; row2 < houghAcc.Height; row2++)
            {
                for (int col2 = houghAcc.Width / 2; col2 < houghAcc.Width; col2++)
                {
                    if (houghAcc.Pixels[shift] > maxLineVotes)
                    {
                        maxLineVotes = houghAcc.Pixels[shift];
                        maxLineRo = col2;
                        maxLineTheta = row2;
                    }
                    shift++;
                }
                // Jumps to the middle column of the next row.
                shift = (row2 + 1) * houghAcc.Width + houghAcc.Width / 2;
            }
            polarLineDown.ro = maxLineRo;
            polarLineDown.theta = (PI / 2) + (maxLineTheta - houghAcc.Height / 2) * ANGLE_STEP;

            downLineScore = maxLineVotes;
        }

        #region enums

        /// <summary>
        /// Tags for each intermediate image handed to the debug output methods.
        /// </summary>
        private enum DbgOutImage
        {
            GS,
            SOBEL_HORZ,
            SOBEL_VERT,
            VOTES_HORZ,
            VOTES_VERT,
            HOUGH_HORZ,
            HOUGH_VERT
        };

        #endregion

        #endregion

        #region Debugging stuff
        private static void OutputDebugImage(SimpleBitmap<byte> simpleBitmap, DbgOutImage outImegEnum)
        {
        }

        private static void OutputDebugImage(SimpleBitmap<short> simpleBitmap, DbgOutImage outImegEnum)
        {
        }

        private void OutputVotesDbg(List<Point> votes, int width, int height, DbgOutImage outEnum)
        {
        }

        #endregion
    }
}
