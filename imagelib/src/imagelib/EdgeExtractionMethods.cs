using System;
using geometryutils;

namespace imagelib
{
    /*
     * In this file the edge and edge-area processing methods are defined. There are:
     * ==> EdgeExtractingMethods ==> which contains the definition of methods that find out edges in
     *  a rectangle (http://en.wikipedia.org/wiki/Rectangle)
     *  
     */

    #region Extraction methods
    /// <summary>
    /// A class which groups all the methods working with edge extractio
    /// </summary>
    public class EdgeExtractionMethods
    {

        /// <summary>
        /// This method extracts N edges which have N maximum edge scores in the input edge area
        /// </summary>
        /// <param name="inImage">An input grey scale image</param>
        /// <param name="edgeArea">An input edge area which which edge scores will be calculated for</param>
        /// <param name="outEdgeArray">An output array of found edges in the edge area</param>
        public static int GetTopNEdgesOnArea(Image<byte> inImage, EdgeArea edgeArea,
            int minEdgeDistance, int N, ref EdgeXY[] outEdgeArray, int offsetInEdgeArray)
        {
            // Scores are held as a grid with one column per point of boundary1 and one row per
            // point of boundary2, so the pixel X and Y of a top entry index back into the two
            // boundaries.
            Image<short> edgeScores;

            // First calculate the edge scores
            CalculateEdgeScores(inImage, edgeArea, out edgeScores);

            // Build a top N edge list
            offsetInEdgeArray = FindTopNEdgesOnArea(inImage, edgeScores, edgeArea,  minEdgeDistance, N, ref outEdgeArray, offsetInEdgeArray);

            // Returns the next free slot, so several areas can be packed one after another into
            // the same output array; the array must have room for N more entries past the offset.
            return offsetInEdgeArray;
        }

        /// <summary>
        /// A method which combines N edges in a edge list out of scored edge map
        /// </summary>
        private static int FindTopNEdgesOnArea(Image<byte> inImage, Image<short> edgeScores, EdgeArea edgeArea,
            int minEdgeDistance, int N, ref EdgeXY[] outEdgeArray, int offsetInEdgeArray)
        {
            // Picks at most N peaks in the score grid, with peaks kept at least minEdgeDistance
            // apart.
            TopNPixels NPixels = new TopNPixels(N, minEdgeDistance);
          
            NPixels.GetTopNPixelsOnArea(edgeScores, 0, 0, edgeScores.Width, edgeScores.Height, N, minEdgeDistance);

            foreach (PixelAndItensity item in NPixels.Pixels)
            {
                // A top pixel's X is an index into boundary1 and its Y an index into boundary2, so
                // each pick becomes a segment between one point on each boundary.
                outEdgeArray[offsetInEdgeArray]._x0 = edgeArea._boundary1[item._x]._x;
                outEdgeArray[offsetInEdgeArray]._y0 = edgeArea._boundary1[item._x]._y;

                outEdgeArray[offsetInEdgeArray]._x1 = edgeArea._boundary2[item._y]._x;
                outEdgeArray[offsetInEdgeArray]._y1 = edgeArea._boundary2[item._y]._y;

                offsetInEdgeArray++;
            }
            return offsetInEdgeArray;
        }


        /// <summary>
        /// A method which finds a rectanle area containing an input edge shrunk/expanded by the delta pixel
        /// </summary>
        /// <param name="edge">An input edge</param>
        /// <param name="delta">An amout of pixels the rectangle will be shrunk/expanded by</param>
        /// <param name="rectWidth">An input rectangle width</param>
        /// <param name="rectHeight">An input rectangle height</param>
        /// <param name="edgeArea">An output edge area ordered so the boundary1 contains points </param>
        public static void Edge2EdgeArea(EdgeXY edge, int delta, int rectWidth, int rectHeight, out EdgeArea edgeArea)
        {
            // Two copies of the edge line are moved by +delta and -delta, giving the two sides of
            // a belt around the edge.
            Line2dABC line = new Line2dABC(edge._x0, edge._y0, edge._x1, edge._y1);

            line.Translate(delta);

            Line2dABC line2 = new Line2dABC(edge._x0, edge._y0, edge._x1, edge._y1);

            line2.Translate(-delta);

            SVector2d[] rectPoints1 = null;
            // Intersections use the last pixel index (width - 1, height - 1), so every point found
            // lies on real pixel borders.
            LineAndRectangleIntersection(line, rectWidth - 1, rectHeight - 1, out rectPoints1);

            SVector2d[] rectPoints2 = null;
            LineAndRectangleIntersection(line2, rectWidth - 1, rectHeight - 1, out rectPoints2);

            // Now we need to make sure that the 1st point in edge is packed 1st into the output rectangle
            int deltaX = edge._x1 - edge._x0;
            int deltaY = edge._y1 - edge._y0;

            // Now we need to make sure that we have the coordinates in he right sequence
            if (Math.Abs(deltaX) > Math.Abs(deltaY))
            {
                // In this case the box is horizontal or diagonal
                // Check if the X's are sequenced respectively
                if (Math.Sign(rectPoints1[1]._x - rectPoints1[0]._x) != Math.Sign(deltaX))
                {
                    // Swaps so the first point of each side lies toward edge start along the main
                    // axis; both sides then run the same way as the edge.
                    SVector2d temp = rectPoints1[0];
                    rectPoints1[0] = rectPoints1[1];
                    rectPoints1[1] = temp;
                }

                // Check if the X's are sequenced respectively
                if (Math.Sign(rectPoints2[1]._x - rectPoints2[0]._x) != Math.Sign(deltaX))
                {
                    SVector2d temp = rectPoints2[0];
                    rectPoints2[0] = rectPoints2[1];
                    rectPoints2[1] = temp;
                }
            }
            else
            {
                // In this case the box is vertical or diagonal
                // Check if the Y's are sequenced respectively
                if (Math.Sign(rectPoints1[1]._y - rectPoints1[0]._y) != Math.Sign(deltaY))
                {
                    SVector2d temp = rectPoints1[0];
                    rectPoints1[0] = rectPoints1[1];
                    rectPoints1[1] = temp;
                }

                // Check if the Y's are sequenced respectively
                if (Math.Sign(rectPoints2[1]._y - rectPoints2[0]._y) != Math.Sign(deltaY))
                {
                    SVector2d temp = rectPoints2[0];
                    rectPoints2[0] = rectPoints2[1];
                    rectPoints2[1] = temp;
                }
            }

            // Cross products are taken about the rectangle centre, so their sign tells on which
            // side of the centre the two points lie relative to each other.
            double halfRectWidth = rectWidth / 2.0;
            double halfRectHeight = rectHeight / 2.0;

            double crossP1 = (rectPoints1[0]._x - halfRectWidth) * (rectPoints2[0]._y - halfRectHeight) -
                         (rectPoints1[0]._y - halfRectHeight) * (rectPoints2[0]._x - halfRectWidth);

            // If the vectors are shifted in a different directions, we need to reverse one of them
            if (crossP1 < 0)
            {
                // When the sign is negative the two first points are exchanged, so boundary1
                // always runs from side one to side two in the same turning sense as boundary2.
                SVector2d temp = rectPoints1[0];
                rectPoints1[0] = rectPoints2[0];
                rectPoints2[0] = temp;
            }

            double crossP2 = (rectPoints1[1]._x - halfRectWidth) * (rectPoints2[1]._y - halfRectHeight) -
                         (rectPoints1[1]._y - halfRectHeight) * (rectPoints2[1]._x - halfRectWidth);

            // If the vectors are shifted in a different directions, we need to reverse one of them
            if (crossP2 < 0)
            {
                SVector2d temp = rectPoints1[1];
                rectPoints1[1] = rectPoints2[1];
                rectPoints2[1] = temp;
            }

            // Now feel out the agreed boundaries
            edgeArea = new EdgeArea();

            // Each boundary walks the rectangle border between the matching ends of the two
            // shifted lines, so boundary1 covers the start of the edge and boundary2 its end.
            BuildBoundary((int)rectPoints1[0]._x, (int)rectPoints1[0]._y, (int)rectPoints2[0]._x, (int)rectPoints2[0]._y,
                rectWidth - 1, rectHeight - 1, out edgeArea._boundary1);

            BuildBoundary((int)rectPoints1[1]._x, (int)rectPoints1[1]._y, (int)rectPoints2[1]._x, (int)rectPoints2[1]._y,
                rectWidth - 1, rectHeight - 1, out edgeArea._boundary2);
        }



        /// <summary>
        /// Returns a bit mask of the borders a point touches; a corner point carries two bits, for
        /// example x = 0, y = 0 gives UP | LEFT.
        /// </summary>
        private static uint GetBoundaryPointType(int x, int y, int xMax, int yMax)
        {
            uint type = 0;

            if (y == 0)
                type |= (uint)EdgeArea.PointType.UP;
            else if (y == yMax)
                type |= (uint)EdgeArea.PointType.DOWN;

            if (x == 0)
                type |= (uint)EdgeArea.PointType.LEFT;
            else if (x == xMax)
                type |= (uint)EdgeArea.PointType.RIGHT;

            return type;
        }

        /// <summary>
        /// Walks the border clockwise (top to the right, right side down, bottom to the left, left
        /// side up) from (x0, y0) until (x1, y1) is reached, adding each pixel once.
        /// </summary>
        public static void BuildBoundary(int x0, int y0, int x1, int y1, int xMax, int yMax, out EdgeArea.Boundary boundary)
        {
            boundary = new EdgeArea.Boundary();

            // Let's build a edge area boundary list
            // The points x0, y0; x1, y1 need to be tangent to the rectangle borders, otherwise the code won't work
            if ((x0 != 0 && x0 != xMax && y0 != 0 && y0 != yMax) ||
                (x1 != 0 && x1 != xMax && y1 != 0 && y1 != yMax))
                return;

            EdgeArea.BoundaryPoint boundaryPoint = new EdgeArea.BoundaryPoint();
            boundaryPoint._x = x0;
            boundaryPoint._y = y0;
            boundaryPoint._type = GetBoundaryPointType(boundaryPoint._x, boundaryPoint._y, xMax, yMax);

            // The loop ends only when the end point is met, so an end point lying on the border is
            // always reached after at most one full turn.
            bool done = false;

            // Continue building boundary until we got into the destination point
            while (!done)
            {
                // Analize the edge cases first
                if (boundaryPoint._type == (uint)EdgeArea.PointType.UL)
                {
                    // Add the start corner case first,if it is the last point of the boundary we are done
                    boundary.Add(boundaryPoint);
                    // A corner is added on its own and then left through the next side, so it is
                    // never added twice.
                    done = (boundaryPoint._x == x1 && boundaryPoint._y == y1);

                    // Prepare the next boundary point on the right
                    boundaryPoint._x++;
                    boundaryPoint._type = (uint)EdgeArea.PointType.UP;
                }
                else if (boundaryPoint._type == (uint)EdgeArea.PointType.UR)
                {
                    // Add the start corner case first,if it is the last point of the boundary we are done
                    boundary.Add(boundaryPoint);

                    done = (boundaryPoint._x == x1 && boundaryPoint._y == y1);

                    // Prepare the next boundary point on the bottom
                    boundaryPoint._y++;
                    boundaryPoint._type = (uint)EdgeArea.PointType.RIGHT;
                }
                else if (boundaryPoint._type == (uint)EdgeArea.PointType.DR)
                {
                    // Add the start corner case first,if it is the last point of the boundary we are done
                    boundary.Add(boundaryPoint);
                    done = (boundaryPoint._x == x1 && boundaryPoint._y == y1);

                    // Prepare the next boundary point on the left
                    boundaryPoint._x--;
                    boundaryPoint._type = (uint)EdgeArea.PointType.DOWN;
                }
                else if (boundaryPoint._type == (uint)EdgeArea.PointType.DL)
                {
                    // Add the start corner case first,if it is the last point of the boundary we are done
                    boundary.Add(boundaryPoint);
                    done = (boundaryPoint._x == x1 && boundaryPoint._y == y1);

                    // Prepare the next boundary point on the top
                    boundaryPoint._y--;
                    boundaryPoint._type = (uint)EdgeArea.PointType.LEFT;
                }

                // Now convert the types into sufficiently general ones
                if (boundaryPoint._type == (uint)EdgeArea.PointType.LEFT)
                {
                    // Which way do we build the boundary?
                    while (boundaryPoint._y > 0 && !done)
                    {
                        boundary.Add(boundaryPoint);

                        boundaryPoint._type = (uint)EdgeArea.PointType.LEFT;
                        done = (boundaryPoint._x == x1 && boundaryPoint._y == y1);

                        boundaryPoint._y -= 1;
                    }

                    boundaryPoint._type = (uint)EdgeArea.PointType.UL;

                }
                else if (boundaryPoint._type == (uint)EdgeArea.PointType.UP)
                {
                    while (boundaryPoint._x < xMax && !done)
                    {
                        boundary.Add(boundaryPoint);
                        done = (boundaryPoint._x == x1 && boundaryPoint._y == y1);

                        boundaryPoint._x += 1;
                    }

                    boundaryPoint._type = (uint)EdgeArea.PointType.UR;

                }
                else if (boundaryPoint._type == (uint)EdgeArea.PointType.RIGHT)
                {
                    while (boundaryPoint._y < yMax && !done)
                    {
                        boundary.Add(boundaryPoint);
                        done = (boundaryPoint._x == x1 && boundaryPoint._y == y1);

                        boundaryPoint._y += 1;
                    }

                    boundaryPoint._type = (uint)EdgeArea.PointType.DR;

                }
                else if (boundaryPoint._type == (uint)EdgeArea.PointType.DOWN)
                {
                    while (boundaryPoint._x > 0 && !done)
                    {
                        boundary.Add(boundaryPoint);
                        done = (boundaryPoint._x == x1 && boundaryPoint._y == y1);

                        boundaryPoint._x -= 1;
                    }

                    boundaryPoint._type = (uint)EdgeArea.PointType.DL;

                }
            }
        }







        /// <summary>
        /// A method which calculates the intersection points of a line and a rectangle
        /// </summary>
        /// <param name="line">An input line</param>
        /// <param name="width">An input width</param>
        /// <param name="height">An input height</param>
        /// <param name="intersections">An output pair of intersecting points</param>
        /// 
        internal static void LineAndRectangleIntersection(Line2dABC line, double width, double height, out SVector2d[] intersections)
        {
            // Sides are checked in the order top, bottom, left, right; for a line through a corner
            // the same point may be found on two sides, so a repeat of the first point is skipped.
            Line2dABC[] rectSides = new Line2dABC[]
            {
                new Line2dABC(0,0, width, 0), 
                new Line2dABC(0 ,height, width, height ),
                new Line2dABC(0 ,  0,   0, height),
                new Line2dABC(width , 0,  width, height) 
            };

            intersections = new SVector2d[2];
            int commonPointsCount = 0;

            // Try finding out a intersection point between a box and the line
            foreach (Line2dABC sideLine in rectSides)
            {
                SVector2d exchangePoint;

                if (Line2dABC.LineIntersection(sideLine, line, out exchangePoint))
                {
                    // Only points within the closed rectangle count, as the sides are taken as
                    // infinite lines.
                    if (exchangePoint._x >= 0 && exchangePoint._x <= width && exchangePoint._y >= 0 && exchangePoint._y <= height)
                    {
                        // Check if two points are not the same
                        if ((commonPointsCount == 0) ||
                            (intersections[0]._x != exchangePoint._x || intersections[0]._y != exchangePoint._y))
                        {
                            intersections[commonPointsCount++] = new SVector2d(exchangePoint);
                            // The first two distinct points are returned straight away; only the
                            // cases with fewer points fall through.
                            if (commonPointsCount == 2)
                                return;
                        }
                    }
                }
            }

            // Let's deal with the degenerative cases where we found only one point
            if (commonPointsCount == 1)
                intersections[1] = new SVector2d(intersections[0]);

            // This is a degenerated case, where one is trying to calculate a intersection of an isolated line,
            // possibly trying to find out a line which cuts a corner of a rectangle
           
                // Define the top points
                SVector2d[] rectPoints = new SVector2d[]
                {
                    new SVector2d(0,0),
                    new SVector2d(width,0),
                    new SVector2d(0,height),
                    new SVector2d(width,height)
                };

                // With fewer than two points, both ends are set to the rectangle corner nearest
                // the line; this also replaces a single found point.
                double minD = Methods.PointToLineDistance(line, rectPoints[0]);
                int minIndex = 0;

                for (int counter = 1; counter < rectPoints.Length; counter++)
                {
                    double distance = Methods.PointToLineDistance(line, rectPoints[counter]);
                    if (distance < minD)
                    {
                        minD = distance;
                        minIndex = counter;
                    }
                }

                intersections[0] = new SVector2d(rectPoints[minIndex]);
                intersections[1] = new SVector2d(rectPoints[minIndex]);
        }

        /// <summary>
        /// The method which uses Processing.CalculateLineScore in order to get a score for every pair of boundary points
        /// </summary>
        public static void CalculateEdgeScores(Image<byte> inImage, EdgeArea edgeArea, out Image<short> outImage)
        {
            // The score grid is boundary1.Count wide and boundary2.Count high, filled row by row
            // with the boundary2 point as the row.
            outImage = new Image<short>(edgeArea._boundary1.Count, edgeArea._boundary2.Count);
            int counter = 0;

            foreach (EdgeArea.BoundaryPoint pointB in edgeArea._boundary2)
            {
                foreach (EdgeArea.BoundaryPoint pointA in edgeArea._boundary1)
                {

                    // Now Check if it has to be computed
                    if ((pointA._type & pointB._type) == 0)
                    {
                        outImage.Data[counter] = Processing.CalculateLineScore(inImage, pointA._x, pointA._y, 
                                                                               pointB._x, pointB._y);
                    }
                    else
                        outImage.Data[counter] = 0;

                    counter++;
                }
            }
        }


        /// <summary>
        /// The constructor
        /// </summary>
        public EdgeExtractionMethods()
        {
            
        }
    }

    #endregion
}
