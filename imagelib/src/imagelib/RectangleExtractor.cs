/*
 * Locates a four-sided outline in an int image, coarse to fine. A first pass on a copy reduced to
 * fit 64×64 takes four candidate edges in each of four standard areas and keeps the best-scoring
 * combination; if that succeeds, passes at up to 256 and 1024 rescale the found edges, turn each
 * into a narrow search area and take one edge per area again. Each pass grayscales and downscales,
 * takes a squared gradient, thresholds it at a sixteenth of its maximum, extracts edges,
 * intersects them into corners and scores the sides. Final corners are mapped back to input
 * coordinates.
 */
using System;
using System.Linq;
using geometryutils;
using profiler;

namespace imagelib
{
    // ==========================================================================
    public class RectangleExtractor
    {
        // ----------------------------------------------------------------------
        public static void ExtractRectangle(Image<int> inImage, out RectangleExtractionResult result)
        {
            result = null;


            // if the image is smaller than 64x64 we are done, we wont find anything
            if ((inImage.Width < 64) && (inImage.Height < 64))
            {
                // Reached only when both sides are under 64 pixels; an image narrow in one
                // direction but large enough in the other still goes through the search. This is
                // the only path that leaves result null; every later pass assigns a non-null
                // object.
                return;
            }

            int finalWidth = 0;
            int finalHeight = 0;
            int scale = 0;
            // Example: a 640×480 input with a 64×64 limit gives scale = max(ceil(638/62),
            // ceil(478/62)) = max(11, 8) = 11 and a pass size of 638/11 + 2 = 60 by 478/11 + 2 =
            // 45.
            CalculateImageSize(inImage.Width, inImage.Height, 64, 64, ref scale, ref finalWidth, ref finalHeight);
            // The four areas cover the regions near the four image sides, ordered so that areas 0
            // and 1 face each other and areas 2 and 3 face each other, which the pairing in
            // CalculateResultSimple depends on.
            EdgeArea[] edgeAreas = BuildStandardEdgeAreas(finalWidth, finalHeight);
            // Four candidates per area give 4 × 4 × 4 × 4 = 256 combinations in
            // ExtractBestRectangle.
            int[] edgesPerEdgeArea = { 4, 4, 4, 4 };
            ExtractRectangle(inImage, scale, edgeAreas, edgesPerEdgeArea, 1, out result);

            // begin intermediate step
            int finalWidth2 = 0;
            int finalHeight2 = 0;
            int scale2 = 0;
            // For the 640×480 example: scale2 = max(ceil(638/254), ceil(478/254)) = 3, giving 214
            // by 161; 214/60 ≈ 3.57, so the intermediate pass runs.
            CalculateImageSize(inImage.Width, inImage.Height, 256, 256, ref scale2, ref finalWidth2, ref finalHeight2);
            // we only do the next iteration if we have currently found a rectangle and if the next scaling
            // is two or greater to the currect one
            if ((result != null) && result.IsValid && (((double)finalWidth2 / (double)finalWidth) >= 2.0))
            {
                // Width of the search band around each rescaled edge, twice the rounded-up growth
                // factor: for 60 to 214 it is 2 × ceil(3.57) = 8.
                int antiAliasFactor = 2 * (int)Math.Ceiling((double)finalWidth2 / (double)finalWidth);
                EdgeArea[] edgeAreas2 = new EdgeArea[4];
                for (int i = 0; i < result._edges.Length; ++i)
                {
                    // Rescales result._edges in place from first-pass to second-pass coordinates
                    // before each edge becomes a search area, so the edges in result change even
                    // if the next pass finds nothing.
                    ScaleEdge(ref result._edges[i], finalWidth, finalHeight, finalWidth2, finalHeight2);
                    EdgeExtractionMethods.Edge2EdgeArea(result._edges[i], antiAliasFactor, finalWidth2, finalHeight2, out edgeAreas2[i]);
                }
                // One candidate per area, so the combination search tests a single rectangle;
                // minEdgeDistance is 16 here instead of 1.
                int[] edgesPerEdgeArea2 = { 1, 1, 1, 1 };
                ExtractRectangle(inImage, scale2, edgeAreas2, edgesPerEdgeArea2, 16, out result);
                // scale must follow the pass whose output is now in result, because the final loop
                // maps nodes back with it.
                scale = scale2;
            }
            // end intermediate step


            int finalWidth3 = 0;
            int finalHeight3 = 0;
            int scale3 = 0;
            // Final pass at up to 1024x1024; scale always holds the scale of the pass that
            // produced result, which maps the nodes back to the input image.
            CalculateImageSize(inImage.Width, inImage.Height, 1024, 1024, ref scale3, ref finalWidth3, ref finalHeight3);
            // we only do the next iteration if we have currently found a rectangle and if the next scaling
            // is two or greater to the currect one
            if ((result != null) && result.IsValid && (((double)finalWidth3 / (double)finalWidth2) >= 2.0))
            {
                // For the 640×480 example: scale3 = 1 and the pass size is the full 640 by 480;
                // 640/214 ≈ 2.99 passes the test and antiAliasFactor = 2 × 3 = 6.
                int antiAliasFactor = 2 * (int)Math.Ceiling((double)finalWidth3 / (double)finalWidth2);
                EdgeArea[] edgeAreas3 = new EdgeArea[4];
                for (int i = 0; i < result._edges.Length; ++i)
                {
                    // Edges are rescaled from the intermediate pass size finalWidth2 by
                    // finalHeight2 to the final pass size.
                    ScaleEdge(ref result._edges[i], finalWidth2, finalHeight2, finalWidth3, finalHeight3);
                    EdgeExtractionMethods.Edge2EdgeArea(result._edges[i], antiAliasFactor, finalWidth3, finalHeight3, out edgeAreas3[i]);
                }
                int[] edgesPerEdgeArea3 = { 1, 1, 1, 1 };
                ExtractRectangle(inImage, scale3, edgeAreas3, edgesPerEdgeArea3, 16, out result);
                scale = scale3;
            }

            // compensate for scaling of the original image
            if ((result != null) && result.IsValid)
            {
                // Corners are multiplied back by that scale and clamped to the last pixel so they
                // always index inside the input image.
                for (int i = 0; i < result._nodes.Length; ++i)
                {
                    // Example: a node at x = 100 found at scale 3 becomes 300; a node at x = 214
                    // at scale 3 would give 642 and is clamped to 639 for a 640-wide input.
                    result._nodes[i]._x = Math.Min(result._nodes[i]._x * scale, (double)(inImage.Width - 1));
                    result._nodes[i]._y = Math.Min(result._nodes[i]._y * scale, (double)(inImage.Height - 1));
                }
            }
        }

        // ----------------------------------------------------------------------
        private static void ExtractRectangle(Image<int> inImage,    int scale, 
                                             EdgeArea[] edgeAreas,  int[] candiatesPerArea, int minEdgeDistance, 
                                             out RectangleExtractionResult result)
        {
            result = null;
            Tracer.RecordStart("exrect_downscale_grayscale");
            Image<short> grayImage = null;
            // Grayscales the input and reduces it by scale, so the edge areas passed in must
            // already be in the coordinates of this reduced image, which the caller gets from
            // CalculateImageSize with the same scale.
            Processing.GrayscaleAndDownscaleForGradient(inImage, scale, out grayImage);
            Tracer.RecordEnd("exrect_downscale_grayscale");

            Tracer.RecordStart("exrect_gradient");
            Image<int> gradientImage = null;
            int maxGradient = 0;
            Processing.SimpleGradientSqare(grayImage, out gradientImage, ref maxGradient);
            // Integer division: a maximum of 4800 gives a threshold of 300, and any maximum below
            // 16 gives 0.
            int gradientThreshold = maxGradient/16;
            Tracer.RecordEnd("exrect_gradient");

            Tracer.RecordStart("exrect_threshold");
            Image<byte> gradientThresholdImage = null;
            // The thresholded image is the only input that both the edge search and the side
            // scoring read.
            Processing.ThresholdPixels(gradientImage, gradientThreshold, out gradientThresholdImage);
            Tracer.RecordEnd("exrect_threshold");

            Tracer.RecordStart("exrect_top_n_edges");
            EdgeXY[][] tempEdges = new EdgeXY[edgeAreas.Length][];
            for (int i = 0; i < edgeAreas.Length; ++i )
            {
                // Room for exactly candiatesPerArea[i] edges; GetTopNEdgesOnArea fills this array
                // through ref.
                tempEdges[i] = new EdgeXY[candiatesPerArea[i]];
                EdgeExtractionMethods.GetTopNEdgesOnArea(gradientThresholdImage, edgeAreas[i],
                                                         minEdgeDistance, candiatesPerArea[i], ref tempEdges[i], 0);
            }

            Tracer.RecordEnd("exrect_top_n_edges");

            Tracer.RecordStart("exrect_best_rectangle");
            // Only areas 0 to 3 are used, so edgeAreas and candiatesPerArea need at least four
            // entries; area i supplies the edges at index i of every candidate, keeping opposite
            // areas in the pairs CalculateResultSimple expects.
            result = ExtractBestRectangle(tempEdges[0],tempEdges[1],tempEdges[2],tempEdges[3],gradientThresholdImage);
            Tracer.RecordEnd("exrect_best_rectangle");
        }

        // ----------------------------------------------------------------------
        private static EdgeArea[] BuildStandardEdgeAreas(int width, int height)
        {
            EdgeArea[] result = new EdgeArea[4];

            // Each area is bounded by two segments joining midpoints of the image sides. Area 0
            // uses the left-mid to top-mid and top-mid to right-mid segments, so it lies at the y
            // = 0 side; area 1 lies at the y = height − 1 side, area 2 at x = 0 and area 3 at x =
            // width − 1. The +1 offsets start a segment one pixel past the shared midpoint. For
            // 60×45 the first segment runs from (0, 22) to (30, 0).
            EdgeExtractionMethods.BuildBoundary(0, height / 2,                  width / 2, 0, width - 1, height - 1, out result[0]._boundary1);
            EdgeExtractionMethods.BuildBoundary(width / 2 + 1, 0, width - 1, height / 2,         width - 1, height - 1, out result[0]._boundary2);

            EdgeExtractionMethods.BuildBoundary(width - 1, height / 2 + 1, width / 2 + 1, height - 1, width - 1, height - 1, out result[1]._boundary1);
            EdgeExtractionMethods.BuildBoundary(width / 2, height - 1,          0, height / 2 + 1, width - 1, height - 1, out result[1]._boundary2);

            EdgeExtractionMethods.BuildBoundary(0, height / 2,                  width / 2, 0,          width - 1, height - 1, out result[2]._boundary1);
            EdgeExtractionMethods.BuildBoundary(width / 2, height - 1,          0, height / 2 + 1, width - 1, height - 1, out result[2]._boundary2);

            EdgeExtractionMethods.BuildBoundary(width / 2 + 1, 0,               width - 1, height / 2, width - 1, height - 1, out result[3]._boundary1);
            EdgeExtractionMethods.BuildBoundary(width - 1, height / 2 + 1, width / 2 + 1, height - 1,  width - 1, height - 1, out result[3]._boundary2);

            return result;
        }


        // ----------------------------------------------------------------------
        private static void CalculateImageSize(int originalWidth, int originalHeight, int maxWidth, int maxHeight, ref int scale, ref int newWidth, ref int newHeight)
        {
            // the old scaling code would round up if the first pixel's up and left values were zero
            // this way we need to ignore the first row and line
            scale = (int)Math.Max(Math.Ceiling((double)(originalWidth - 2) / (double)(maxWidth - 2)),
                                  Math.Ceiling((double)(originalHeight - 2) / (double)(maxHeight - 2)));
            // scale is the smallest whole factor that fits both inner extents (size minus 2) into
            // the limit's inner extent; the new size is the inner extent divided by scale plus the
            // two border pixels, never above the original. Example: a 100×80 input with a 256
            // limit gives scale 1 and keeps 100×80.
            newWidth = Math.Min(originalWidth, (originalWidth - 2) / scale + 2);
            newHeight = Math.Min(originalHeight, (originalHeight - 2) / scale + 2);
        }

        // ----------------------------------------------------------------------
        private static void ScaleEdge(ref EdgeXY edge, int oldWidth, int oldHeight, int newWidth, int newHeight)
        {
            // Scales by the ratio of inner extents, matching how CalculateImageSize derives the
            // sizes; e.g. from 60 to 214 wide, scaleX = 212/58 ≈ 3.655.
            double scaleX = ((double)(newWidth - 2) / (double)(oldWidth - 2));
            double scaleY = ((double)(newHeight - 2) / (double)(oldHeight - 2));
            // Rounds to the nearest pixel and clamps to the last column or row; with scaleX ≈
            // 3.655, x0 = 30 becomes round(109.66) = 110 and x0 = 59 becomes 216, clamped to 213.
            edge._x0 = Math.Min((int)Math.Round((double)(edge._x0) * scaleX), newWidth - 1);
            edge._y0 = Math.Min((int)Math.Round((double)(edge._y0) * scaleY), newHeight - 1);
            edge._x1 = Math.Min((int)Math.Round((double)(edge._x1) * scaleX), newWidth - 1);
            edge._y1 = Math.Min((int)Math.Round((double)(edge._y1) * scaleY), newHeight - 1);
        }

        // ----------------------------------------------------------------------
        private static bool FindEdgePairs(EdgeXY[] edges, ref int edge1Index, ref int edge2Index, ref int edge3Index, ref int edge4Index)
        {
            // normalize edge vectors
            SVector2d[] edgeVectors = new SVector2d[edges.Length];
            for (int i = 0; i < edges.Length; ++i )
            {
                // Direction from (x0, y0) to (x1, y1); after normalising, each scalar product
                // below is the cosine of the angle between two edges.
                edgeVectors[i] = new SVector2d(edges[i]._x1 - edges[i]._x0, edges[i]._y1 - edges[i]._y0);
                edgeVectors[i].Normalize();
            }

            // find two edges which are as parallel as possible
            edge1Index = 0;
            double parallelism = 0.0;
            // Pairs edge 0 with the edge of largest |cos|; the absolute value counts opposite
            // directions as parallel.
            for (int i = 1; i < edgeVectors.Length; ++i )
            {
                double newParallelism = Math.Abs(SVector2d.ScalarProduct(edgeVectors[0], edgeVectors[i]));
                if (newParallelism > parallelism)
                {
                    edge2Index = i;
                    parallelism = newParallelism;
                }
            }

            // decide which edges compose the next parallel pair
            if (edge2Index == 1)
            {
                // The two remaining indices form the second pair; this mapping covers indices 1 to
                // 3 only, so it assumes exactly four edges, as CalculateRectangleScore passes.
                edge3Index = 2;
                edge4Index = 3;
            }
            else if(edge2Index == 2)
            {
                edge3Index = 1;
                edge4Index = 3;
            }
            else
            {
                edge3Index = 1;
                edge4Index = 2;
            }

            // do a quality check
            if(Math.Abs(SVector2d.ScalarProduct(edgeVectors[edge1Index], edgeVectors[edge3Index])) > 0.5)
            {
                // Each of these checks rejects the set when an edge of one pair is within 60
                // degrees of an edge of the other (|cos| > 0.5): edges 45 degrees apart give about
                // 0.71 and fail, edges 80 degrees apart give about 0.17 and pass.
                return false;
            }
            if (Math.Abs(SVector2d.ScalarProduct(edgeVectors[edge1Index], edgeVectors[edge4Index])) > 0.5)
            {
                return false;
            }

            if (Math.Abs(SVector2d.ScalarProduct(edgeVectors[edge2Index], edgeVectors[edge3Index])) > 0.5)
            {
                return false;
            }
            if (Math.Abs(SVector2d.ScalarProduct(edgeVectors[edge2Index], edgeVectors[edge4Index])) > 0.5)
            {
                return false;
            }

            return true;
        }

        // ----------------------------------------------------------------------
        private static bool PixelInCheck(SVector2d vertex, double width, double height)
        {
            // Half-open range test. Callers pass Width − 0.5 and Height − 0.5, so a vertex that
            // passes still rounds to a valid pixel: for width 60, x = 59.4 passes and rounds to
            // 59, while x = 59.5 is rejected.
            return ((0.0 <= vertex._x) && (vertex._x < width) && (0.0 <= vertex._y) && (vertex._y < height));
        }

        // ----------------------------------------------------------------------
        private static void CalculateRectangleScore(EdgeXY[] edges,
                                                    Image<byte> gradientThresholdImage,
                                                    out RectangleExtractionResult result)
        {
            // result is always a new object; on any failure it returns with score 0 and null
            // arrays, so IsValid is false.
            result = new RectangleExtractionResult();
            int parEdge1Index = 0;
            int parEdge2Index = 0;
            int parEdge3Index = 0;
            int parEdge4Index = 0;

            if (FindEdgePairs(edges, ref parEdge1Index, ref parEdge2Index, ref parEdge3Index, ref parEdge4Index))
            {
                Line2dABC line1 = new Line2dABC(edges[parEdge1Index]._x0, edges[parEdge1Index]._y0,
                                                edges[parEdge1Index]._x1, edges[parEdge1Index]._y1);
                Line2dABC line2 = new Line2dABC(edges[parEdge2Index]._x0, edges[parEdge2Index]._y0,
                                                edges[parEdge2Index]._x1, edges[parEdge2Index]._y1);
                Line2dABC line3 = new Line2dABC(edges[parEdge3Index]._x0, edges[parEdge3Index]._y0,
                                                edges[parEdge3Index]._x1, edges[parEdge3Index]._y1);
                Line2dABC line4 = new Line2dABC(edges[parEdge4Index]._x0, edges[parEdge4Index]._y0,
                                                edges[parEdge4Index]._x1, edges[parEdge4Index]._y1);

                SVector2d vertex1 = new SVector2d();
                SVector2d vertex2 = new SVector2d();
                SVector2d vertex3 = new SVector2d();
                SVector2d vertex4 = new SVector2d();

                // Each line of one pair is intersected with both lines of the other; lines of the
                // same pair are never intersected. && stops at the first intersection that fails
                // or lands outside the image, and the remaining ones are not computed.
                if (Line2dABC.LineIntersection(line1, line3, out vertex1) && PixelInCheck(vertex1, gradientThresholdImage.Width - 0.5, gradientThresholdImage.Height - 0.5) &&
                    Line2dABC.LineIntersection(line1, line4, out vertex2) && PixelInCheck(vertex2, gradientThresholdImage.Width - 0.5, gradientThresholdImage.Height - 0.5) &&
                    Line2dABC.LineIntersection(line2, line3, out vertex3) && PixelInCheck(vertex3, gradientThresholdImage.Width - 0.5, gradientThresholdImage.Height - 0.5) &&
                    Line2dABC.LineIntersection(line2, line4, out vertex4) && PixelInCheck(vertex4, gradientThresholdImage.Width - 0.5, gradientThresholdImage.Height - 0.5))
                {
                    // Each side is scored between its two rounded corners on its own line: vertex1
                    // to vertex2 lies on line1, vertex3 to vertex4 on line2, vertex1 to vertex3 on
                    // line3 and vertex2 to vertex4 on line4.
                    int lineScore1 = Processing.CalculateLineScore(gradientThresholdImage,
                                            (int)Math.Round(vertex1._x), (int)Math.Round(vertex1._y),
                                            (int)Math.Round(vertex2._x), (int)Math.Round(vertex2._y));

                    int lineScore2 = Processing.CalculateLineScore(gradientThresholdImage,
                                            (int)Math.Round(vertex3._x), (int)Math.Round(vertex3._y),
                                            (int)Math.Round(vertex4._x), (int)Math.Round(vertex4._y));

                    int lineScore3 = Processing.CalculateLineScore(gradientThresholdImage,
                                            (int)Math.Round(vertex1._x), (int)Math.Round(vertex1._y), 
                                            (int)Math.Round(vertex3._x), (int)Math.Round(vertex3._y));

                    int lineScore4 = Processing.CalculateLineScore(gradientThresholdImage,
                                            (int)Math.Round(vertex2._x), (int)Math.Round(vertex2._y), 
                                            (int)Math.Round(vertex4._x), (int)Math.Round(vertex4._y));
                                                           
                    result._score = lineScore1 + lineScore3 + lineScore2 + lineScore4;

                    result._nodes = new SVector2d[4];
                    result._nodes[0] = vertex1;
                    // Nodes are stored as vertex1, vertex3, vertex2, vertex4, not in the order
                    // CalculateResultSimple uses.
                    result._nodes[1] = vertex3;
                    result._nodes[2] = vertex2;
                    result._nodes[3] = vertex4;

                    // Keeps the caller's candidate array by reference; ExtractBestRectangle builds
                    // a fresh array for each candidate, so later candidates do not overwrite it.
                    result._edges = edges;

                    return;
                }
            }
            result._score = 0;
            result._nodes = null;
            result._edges = null;
        }

        // simple version, which relies on the edges always being in order
        private static void CalculateResultSimple(EdgeXY[] edges,
                                                    Image<byte> gradientThresholdImage,
                                                    out RectangleExtractionResult result)
        {
            // Treats edges[0] and edges[1] as opposite sides and edges[2] and edges[3] as the
            // other opposite pair, with no angle check. This matches the area order from
            // BuildStandardEdgeAreas and the one-area-per-edge order of the refinement passes.
            result = new RectangleExtractionResult();
            
            Line2dABC line1 = new Line2dABC(edges[0]._x0, edges[0]._y0,
                                            edges[0]._x1, edges[0]._y1);
            Line2dABC line2 = new Line2dABC(edges[1]._x0, edges[1]._y0,
                                            edges[1]._x1, edges[1]._y1);
            Line2dABC line3 = new Line2dABC(edges[2]._x0, edges[2]._y0,
                                            edges[2]._x1, edges[2]._y1);
            Line2dABC line4 = new Line2dABC(edges[3]._x0, edges[3]._y0,
                                            edges[3]._x1, edges[3]._y1);

            SVector2d vertex1 = new SVector2d();
            SVector2d vertex2 = new SVector2d();
            SVector2d vertex3 = new SVector2d();
            SVector2d vertex4 = new SVector2d();

            // Any four lines pass when all four cross intersections exist and fall inside the
            // image, even if the shape is far from rectangular; the score then decides between
            // candidates.
            if (Line2dABC.LineIntersection(line1, line3, out vertex1) && PixelInCheck(vertex1, gradientThresholdImage.Width - 0.5, gradientThresholdImage.Height - 0.5) &&
                Line2dABC.LineIntersection(line1, line4, out vertex2) && PixelInCheck(vertex2, gradientThresholdImage.Width - 0.5, gradientThresholdImage.Height - 0.5) &&
                Line2dABC.LineIntersection(line2, line3, out vertex3) && PixelInCheck(vertex3, gradientThresholdImage.Width - 0.5, gradientThresholdImage.Height - 0.5) &&
                Line2dABC.LineIntersection(line2, line4, out vertex4) && PixelInCheck(vertex4, gradientThresholdImage.Width - 0.5, gradientThresholdImage.Height - 0.5))
            {
                int lineScore1 = Processing.CalculateLineScore(gradientThresholdImage,
                                        (int)Math.Round(vertex1._x), (int)Math.Round(vertex1._y),
                                        (int)Math.Round(vertex2._x), (int)Math.Round(vertex2._y));

                int lineScore2 = Processing.CalculateLineScore(gradientThresholdImage,
                                        (int)Math.Round(vertex3._x), (int)Math.Round(vertex3._y),
                                        (int)Math.Round(vertex4._x), (int)Math.Round(vertex4._y));

                int lineScore3 = Processing.CalculateLineScore(gradientThresholdImage,
                                        (int)Math.Round(vertex1._x), (int)Math.Round(vertex1._y), 
                                        (int)Math.Round(vertex3._x), (int)Math.Round(vertex3._y));

                int lineScore4 = Processing.CalculateLineScore(gradientThresholdImage,
                                        (int)Math.Round(vertex2._x), (int)Math.Round(vertex2._y), 
                                        (int)Math.Round(vertex4._x), (int)Math.Round(vertex4._y));
                                                
                result._score = lineScore1 + lineScore3 + lineScore2 + lineScore4;

                result._nodes = new SVector2d[4];
                // Node order is edge0∩edge2, edge0∩edge3, edge1∩edge2, edge1∩edge3.
                result._nodes[0] = vertex1;
                result._nodes[1] = vertex2;
                result._nodes[2] = vertex3;
                result._nodes[3] = vertex4;

                result._edges = edges;

                return;
            }
            
            // Failure leaves score 0 and null arrays, so the caller's IsValid check skips this
            // candidate.
            result._score = 0;
            result._nodes = null;
            result._edges = null;
        }


        // ----------------------------------------------------------------------
        private static RectangleExtractionResult ExtractBestRectangle(EdgeXY[] edges, Image<byte> gradientThresholdImage)
        {
            // Tries each set of four edges once, with indices strictly increasing: 8 edges give 70
            // sets, and fewer than 4 give none, so the empty starting result is returned.
            int[] bestEdges = new int[4];
            RectangleExtractionResult result = null;
            // The best score starts at 0, so only a candidate with a positive score replaces it;
            // if none does, the returned object has null arrays and IsValid is false.
            RectangleExtractionResult bestResult = new RectangleExtractionResult();
            int edgesCount = edges.Length;
            for (bestEdges[0] = 0; bestEdges[0] < (edgesCount - 3); ++bestEdges[0])
            {
                for (bestEdges[1] = bestEdges[0] + 1; bestEdges[1] < (edgesCount - 2); ++bestEdges[1])
                {
                    for (bestEdges[2] = bestEdges[1] + 1; bestEdges[2] < (edgesCount - 1); ++bestEdges[2])
                    {
                        for (bestEdges[3] = bestEdges[2] + 1; bestEdges[3] < (edgesCount); ++bestEdges[3])
                        {
                            EdgeXY[] candidateEdges = new EdgeXY[] { edges[bestEdges[0]],
                                                                     edges[bestEdges[1]],
                                                                     edges[bestEdges[2]],
                                                                     edges[bestEdges[3]] };

                            CalculateRectangleScore(candidateEdges,
                                                    gradientThresholdImage,
                                                    out result);
                            
                            if (result != null && result.IsValid && (result._score > bestResult._score))
                            {
                                // Fields are copied into bestResult because result is replaced on
                                // every call to CalculateRectangleScore.
                                bestResult._score   = result._score;
                                bestResult._edges   = result._edges;
                                bestResult._nodes   = result._nodes;
                            }
                        }
                    }
                }
            }
            return bestResult;
        }



        private static RectangleExtractionResult ExtractBestRectangle(EdgeXY[] edges0, EdgeXY[] edges1, EdgeXY[] edges2, EdgeXY[] edges3, Image<byte> gradientThresholdImage)
        {
            RectangleExtractionResult result = null;
            RectangleExtractionResult bestResult = new RectangleExtractionResult();
            // Starting at −1 lets a valid candidate with score 0 win; the strict > keeps the
            // earliest candidate among equal scores.
            bestResult._score = -1;
            int[] bestEdges = new int[4];
            // One edge is taken from each array, so the number of candidates is the product of the
            // four lengths: 256 in the first pass, 1 in the refinement passes, and none if any
            // array is empty.
            for (bestEdges[0] = 0; bestEdges[0] < edges0.Length; ++bestEdges[0])
            {
                for (bestEdges[1] = 0; bestEdges[1] < edges1.Length; ++bestEdges[1])
                {
                    for (bestEdges[2] = 0; bestEdges[2] < edges2.Length; ++bestEdges[2])
                    {
                        for (bestEdges[3] = 0; bestEdges[3] < edges3.Length; ++bestEdges[3])
                        {
                            EdgeXY[] candidateEdges = new EdgeXY[] { edges0[bestEdges[0]],
                                                                     edges1[bestEdges[1]],
                                                                     edges2[bestEdges[2]],
                                                                     edges3[bestEdges[3]] };

                            CalculateResultSimple(candidateEdges,
                                                    gradientThresholdImage,
                                                    out result);
                            
                            if (result != null && result.IsValid && (result._score > bestResult._score))
                            {
                                bestResult._score   = result._score;
                                bestResult._edges   = result._edges;
                                bestResult._nodes   = result._nodes;
                            }
                        }
                    }
                }
            }
            // Never null; when no candidate was valid, IsValid is false and _score is still −1.
            return bestResult;
        }
    }
}
