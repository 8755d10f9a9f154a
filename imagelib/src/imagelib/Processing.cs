/*
 * Image operations over row-major pixel arrays, where pixel (x, y) sits at Data[y * Width + x] and
 * color pixels pack their channels into the low three bytes. Many methods allocate a fresh output,
 * while the OnArea variants visit only a rectangle and write into images the caller passes in. The
 * types chain: GrayscaleAndDownscale* give Image<short> for the squared-gradient methods, whose
 * int output suits SqrtPixels and thresholding. The 0/1 byte image from thresholding is what
 * CalculateLineScore sums along a line.
 */
namespace imagelib
{
	using System;
	using System.Linq;
	using System.Windows;

	public class Processing
	{
		static public bool SobelFilterH(Image<int> inImage, out Image<int> outImage)
		{
			outImage = new Image<int>(inImage.Width, inImage.Height);

			// y0, y1 and y2 index the same column of three consecutive rows. Each result lands at
			// the window centre y1 + 1, so the one-pixel frame of the output is not written here.
			int y0 = 0;
			int y1 = inImage.Width;
			int y2 = 2 * inImage.Width;
			int maxX = inImage.Width - 2;
			int maxY = (inImage.Width * inImage.Height) - 2;
			int[] data = inImage.Data;
			int[] outData = outImage.Data;

			while (y2 < maxY)
			{
				for (int x = y0; x < maxX; x++)
				{
					// The bottom row [1 2 1] minus the top row [1 2 1] is a vertical derivative
					// that responds to horizontal edges; its magnitude is divided by 4.
					outData[y1 + 1] = (System.Math.Abs(-data[x] - 2 * data[x + 1] - data[x + 2] + data[y2] + 2 * data[y2 + 1] + data[y2 + 2])) / 4;

					y0++;
					y1++;
					y2++;

				}
				
				// After Width - 2 windows the indices sit two short of the next row's start; with
				// Width 5, y0 goes 3 -> 5.
				y0 += 2;
				y1 += 2;
				y2 += 2;

				maxX += inImage.Width;
			}

			return true;
		}

		static public bool SobelFilterV(Image<int> inImage, out Image<int> outImage)
		{
			outImage = new Image<int>(inImage.Width, inImage.Height);

			int highBlurred = 0;
			int middleBlurred = inImage.Width;
			int lowBlurred = 2 * inImage.Width;
			int maxX = inImage.Width - 2;
			// Compared with highBlurred, the top row's start, so windows start on rows 0 to Height
			// - 3, as in SobelFilterH.
			int maxY = inImage.Width * (inImage.Height-2) - 2;
			int[] data = inImage.Data;
			int[] outData = outImage.Data;

			while (highBlurred < maxY)
			{
				for (int x = highBlurred; x < maxX; x++)
				{
					// The right column [1 2 1] minus the left column [1 2 1] is a horizontal
					// derivative that responds to vertical edges.
					outData[middleBlurred + 1] = (System.Math.Abs(-data[x] - 2*data[middleBlurred] - data[lowBlurred] + data[x+2] + 2*data[middleBlurred + 2] + data[lowBlurred + 2])) / 4;
					
					highBlurred++;
					middleBlurred++;
					lowBlurred++;
				}
				
				highBlurred += 2;
				middleBlurred += 2;
				lowBlurred += 2;

				maxX += inImage.Width;
			}

			return true;
		}

		static public void SimpleGradientSqare(Image<short> inImage, out Image<int> outImage, ref int maxGradient)
		{
			maxGradient = 0;
			outImage = new Image<int>(inImage.Width, inImage.Height);
			int i = inImage.Width + 1;
			// Despite the names, iMinusWidth starts at i - 1 and iMinusOne at i - Width. The
			// squares are summed, so the result is the same either way. Row 0 and column 0 get no
			// output.
			int iMinusWidth = inImage.Width;
			int iMinusOne = 1;
			int maxI = 2 * inImage.Width;
			int maxX = inImage.Width * inImage.Height;
			short[] data = inImage.Data;
			int[] outData = outImage.Data;

			// maxI marks the end of the current row. Once it passes Width*Height the last row has
			// been processed.
			while (maxI <= maxX)
			{
				for (; i < maxI; i++)
				{
					int intensityDifVerti = (data[i] - data[iMinusWidth]);
					int intensityDifHorizontal = (data[i] - data[iMinusOne]);
				
					// These are backward differences. A pixel of 10 with 7 to its left and 4 above
					// gives 3*3 + 6*6 = 45.
					int localGradient = intensityDifVerti*intensityDifVerti
							  + intensityDifHorizontal*intensityDifHorizontal;
					outData[i] = localGradient;
					if (localGradient > maxGradient)
					{
						maxGradient = localGradient;
					}

					iMinusWidth++;
					iMinusOne++;
				}
				
				// After a row, i lands on column 0 of the next row; adding 1 moves it to column 1
				// of that row. With Width 10, i goes 20 -> 21.
				i++;
				iMinusWidth++;
				iMinusOne++;
				maxI += inImage.Width;
			}
		}

		static public void SimpleGradientSqareOnArea(Image<short> inImage, int minX, int maxX, int minY, int maxY, Image<int> gradientImage, ref int maxGradient)
		{
			// Writes columns minX+1..maxX of rows minY+1..maxY, reading neighbours at minX and
			// minY. As above, iMinusWidth is i - 1. maxGradient is not reset, so the maximum
			// carries over from earlier calls.
			int i = (minX+1) + (minY+1) * inImage.Width;
			int iMinusWidth = i - 1;
			int iMinusOne = i - inImage.Width;
			int inRowMax = (maxX) + ((minY+1) * inImage.Width);
			int i2Max = maxX+1 + maxY*inImage.Width;
			// di moves i from maxX+1 on one row to minX+1 on the next: with Width 10, minX 2 and
			// maxX 5, i jumps from 26 to 33.
			int di = inImage.Width - maxX + minX;
			short[] data = inImage.Data;
			int[] outData = gradientImage.Data;
		
			while (inRowMax < i2Max)
			{
				for (; i <= inRowMax; i++)
				{
					int intensityDifVerti = (data[i] - data[iMinusWidth]);
					int intensityDifHorizontal = (data[i] - data[iMinusOne]);
				
					int localGradient = intensityDifVerti*intensityDifVerti
							  + intensityDifHorizontal*intensityDifHorizontal;
					outData[i] = localGradient;
					if (localGradient > maxGradient)
					{
						maxGradient = localGradient;
					}

					iMinusWidth++;
					iMinusOne++;
				}
				
				i+=di;
				iMinusWidth+=di;
				iMinusOne+=di;
				inRowMax += inImage.Width;
			}
		}

		static public bool Grayscale(Image<int> inImage, out Image<int> outImage)
		{
			outImage = new Image<int>(inImage.Width, inImage.Height);

			int i = 0;
			int maxI = inImage.Width * inImage.Height;
			int[] data = inImage.Data;
			int[] outData = outImage.Data;

			for (; i < maxI; i++)
			{
				int pixelColor = data[i];
				// Averages the three low bytes and ignores the top byte: 0x00102030 gives (0x30 +
				// 0x20 + 0x10) / 3 = 32.
				outData[i] = ((pixelColor & 0xFF) + ((pixelColor & 0xFF00) >> 8) + ((pixelColor & 0xFF0000) >> 16)) / 3;
			}

			return true;
		}

		static public bool Grayscale2Color(Image<int> inImage, out Image<int> outImage)
		{
			outImage = new Image<int>(inImage.Width, inImage.Height);

			int i = 0;
			int maxI = inImage.Width * inImage.Height;
			int[] data = inImage.Data;
			int[] outData = outImage.Data;

			for (; i < maxI; i++)
			{
				int pixelColor = data[i];
				if (pixelColor > 0xFF)
				{
					pixelColor = 0xFF;
				}
				// Values above 255 were clamped so they stay within one channel; the gray level is
				// copied to all three under a top byte of 0xFF, so 128 becomes 0xFF808080.
				outData[i] = (unchecked((int)0xFF000000) + (pixelColor << 16) + (pixelColor << 8) + pixelColor);
			}

			return true;
		}

		static public void SqrtPixels(Image<int> image)
		{
			int i = 0;
			int maxI = image.Width * image.Height;
			int[] data = image.Data;

			for (; i < maxI; i++)
			{
				// Truncates in place; on a squared gradient this gives the magnitude.
				data[i] = (int)System.Math.Sqrt(data[i]);
			}
		}

		static public void ThresholdPixels(Image<int> inImage, int threshold, out Image<byte> thresholdImage)
		{
			thresholdImage = new Image<byte>(inImage.Width, inImage.Height);

			int i = 0;
			int maxI = inImage.Width * inImage.Height;
			int[] data = inImage.Data;
			byte[] outData = thresholdImage.Data;

			for (; i < maxI; i++)
			{
				outData[i] = data[i] < threshold ? (byte)0 : (byte)1;
			}
		}

		static public void ThresholdPixelsOnArea(Image<int> inImage, int threshold, int minX, int maxX, int minY, int maxY, Image<byte> thresholdImage)
		{
			// Covers the inclusive rectangle minX..maxX by minY..maxY. inRowMax is the last index
			// of the current row, and di moves i from maxX+1 to minX on the next row.
			int i = minX + (minY * inImage.Width);
			int inRowMax = i - minX + maxX;
			int i2Max = maxX + (maxY * inImage.Width)+1;
			int di = inImage.Width - (maxX + 1) + minX;
			int[] data = inImage.Data;
			byte[] outData = thresholdImage.Data;

			while (inRowMax < i2Max)
			{
				for (; i <= inRowMax; i++)
				{
					outData[i] = data[i] < threshold ? (byte)0 : (byte)1;
				}
				inRowMax += inImage.Width;
				i += di;
			}
		}

		static public void MaxRange(Image<int> inImage, out Image<int> outImage)
		{
			int max = 0;
			int dummy = 0;
			int dummy2 = 0;
			MaxGrayscaleIntensity(inImage, ref dummy, ref dummy2, ref max);

			// This only scales down. A maximum of 510 gives 0.5, so 300 becomes 150, while a
			// maximum at or below 255 leaves values as they are. A maximum of 0 divides to
			// positive infinity, which the cap also turns into 1.0.
			double multiplicator = 255.0 / max;
			if (multiplicator > 1.0)
				multiplicator = 1.0;
			outImage = new Image<int>(inImage.Width, inImage.Height);
			for (int i = 0, maxI = inImage.Width * inImage.Height; i < maxI; i++)
			{
				outImage.Data[i] = (int)System.Math.Round(inImage.Data[i] * multiplicator);
			}
		}

		static public void ResizeImage(Image<int> inImage, int outWidth, int outHeight, out Image<int> outImage)
		{
			outImage = new Image<int>(outWidth, outHeight);
			double factorX = (double)outWidth / (double)inImage.Width; //How many out pixels per single in pixel
			double factorY = (double)outHeight / (double)inImage.Height; //How many out pixels per single in pixel
			int i = 0;
			int maxXLoop = inImage.Width;
			int maxI = inImage.Width * inImage.Height;
			double outX = 0.0;
			double outY = 0.0;
			int[] inData = inImage.Data;
			int[] outData = outImage.Data;
			int[] counter = new int[outImage.Width * outImage.Height];

			// Each input pixel is added at (floor(x * factorX), floor(y * factorY)), with outX and
			// outY accumulated step by step. counter records how many inputs landed on each
			// output.
			while (maxXLoop <= maxI)
			{
				for (; i < maxXLoop; i++)
				{
					int outIndex = ((int)outY * outImage.Width) + (int)outX;
					outData[outIndex] += inData[i];
					counter[outIndex]++;

					outX += factorX;
				}
				
				outX = 0.0;
				outY += factorY;
				maxXLoop += inImage.Width;
			}

			// The product is the input area per output pixel, and sums become averages only when
			// it exceeds 1. For 4x4 to 2x2 it is 4: columns 0 and 1 map to 0, columns 2 and 3 to
			// 1, so each output averages four inputs.
			if (1.0/factorX*(1.0/factorY) > 1)
			{
				for (int i2 = 0, maxI2 = outImage.Width * outImage.Height; i2 < maxI2; i2++)
				{
					outData[i2] = (int)System.Math.Round(((double)outData[i2] / (double)counter[i2]));
				}
			}
		}

		static public bool GrayscaleAndDownscale(Image<int> inImage, int scale, out Image<short> outImage)
		{
			// The size is ceil(Width / scale) by ceil(Height / scale): Width 10 with scale 3 gives
			// 4, sampling columns 0, 3, 6 and 9.
			outImage = new Image<short>((inImage.Width-1)/scale + 1, (inImage.Height-1)/scale + 1);

			int x = 0;
			int j = 0;
			int maxX = inImage.Width;
			int maxJ = inImage.Width * inImage.Height;
			int downScale = scale * inImage.Width;
			int[] data = inImage.Data;
			short[] outData = outImage.Data;

			while (maxX <= maxJ)
			{
				for (x = maxX - inImage.Width; x < maxX; x += scale)
				{
					int pixelColor = data[x];
					// This is nearest sampling with no averaging; the value is the sum of the
					// three channels, 0 to 765, not their mean.
					outData[j++] = (short)(((pixelColor & 0xFF) + ((pixelColor & 0xFF00) >> 8) + ((pixelColor & 0xFF0000) >> 16)));
				}
				maxX += downScale;
			}

			return true;
		}

		static public bool GrayscaleAndDownscaleForGradient(Image<int> inImage, int scale, out Image<short> outImage)
		{
			// The extra column and row make room for the last input column and row when the stride
			// misses them. With Width 11 and scale 3, the width is 5 and columns 0, 3, 6 and 9
			// fill four slots, so column 10 fills the fifth.
			int width = (inImage.Width - 2) / scale + 2;
			int height = (inImage.Height - 2) / scale + 2;
			outImage = new Image<short>(width, height);
			int x = 0;
			int j = 0;
			int maxX = inImage.Width;
			int maxJ = inImage.Width * inImage.Height;
			int downScale = scale * inImage.Width;
			int[] data = inImage.Data;
			short[] outData = outImage.Data;

			while (maxX <= maxJ)
			{
				for (x = maxX - inImage.Width; x < maxX; x += scale)
				{
					int pixelColor = data[x];
					outData[j++] = (short)(((pixelColor & 0xFF) + ((pixelColor & 0xFF00) >> 8) + ((pixelColor & 0xFF0000) >> 16)));
				}

				// A partly filled output row means column Width - 1 wasn't sampled, so its pixel
				// is appended.
				if (j % outImage.Width != 0)
				{
					int pixelColor = data[maxX - 1];
					outData[j++] = (short)(((pixelColor & 0xFF) + ((pixelColor & 0xFF00) >> 8) + ((pixelColor & 0xFF0000) >> 16)));
				}

				maxX += downScale;
			}

			// One row left to fill means the stride skipped input row Height - 1. With Height 11
			// and scale 3, rows 0, 3, 6 and 9 are sampled, and row 10 becomes the last.
			if (j == outImage.Width*(outImage.Height-1))
			{

				for (x = maxJ - inImage.Width; x < maxJ; x += scale)
				{
					int pixelColor = data[x];
					outData[j++] = (short)(((pixelColor & 0xFF) + ((pixelColor & 0xFF00) >> 8) + ((pixelColor & 0xFF0000) >> 16)));
				}

				if (j % outImage.Width != 0)
				{
					int pixelColor = data[maxJ - 1];
					outData[j++] = (short)(((pixelColor & 0xFF) + ((pixelColor & 0xFF00) >> 8) + ((pixelColor & 0xFF0000) >> 16)));
				}
			}

			return true;
		}

		static public bool GrayscaleAndDownscaleForGradientOnArea(Image<int> inImage, int scale, int outMinX, int outMaxX, int outMinY, int outMaxY, Image<short> outImage)
		{
			// Output coordinates map to input ones by scale and are clamped to the last input
			// column or row.
			int minX = Math.Min(scale * outMinX, inImage.Width-1);
			int maxX = Math.Min(scale * outMaxX, inImage.Width - 1);
			int minY = Math.Min(scale * outMinY, inImage.Height - 1);
			int maxY = Math.Min(scale * outMaxY, inImage.Height - 1);
			int x = (minX) + (minY) * inImage.Width;
			int x2 = (maxX) + (minY) * inImage.Width;
			int inRowIterator = x;
			int outPixelIndex = outMinX + (outMinY) * outImage.Width;
			int inRowMax = maxX + (maxY) * inImage.Width + 1;
			// rowAddition is what outPixelIndex % Width should be after a complete output row. It
			// is 0 when the rectangle reaches the last column, since the index then wraps, and
			// outMaxX + 1 otherwise.
			int rowAddition = outMaxX == outImage.Width - 1 ? 0 : (outMaxX + 1);
			int downScale = scale * inImage.Width;
			int outSkip = outImage.Width - (outMaxX + 1) + (outMinX);
			int[] inData = inImage.Data;
			short[] outData = outImage.Data;

			// x2 is the clamped right end of the current input row; input rows minY, minY + scale
			// and so on are taken up to maxY.
			while (x2 < inRowMax)
			{
				for (inRowIterator = x; inRowIterator <= x2; inRowIterator += scale)
				{
					int pixelColor = inData[inRowIterator];
					outData[outPixelIndex++] = (short)(((pixelColor & 0xFF) + ((pixelColor & 0xFF00) >> 8) + ((pixelColor & 0xFF0000) >> 16)));
				}

				// A short row gets the clamped pixel at x2 as its last sample. With Width 11,
				// scale 3 and output columns 1..4 of 5, columns 3, 6 and 9 fill outputs 1..3, and
				// column 10 fills output 4.
				if (outPixelIndex % outImage.Width != rowAddition)
				{
					int pixelColor = inData[x2];
					outData[outPixelIndex++] = (short)(((pixelColor & 0xFF) + ((pixelColor & 0xFF00) >> 8) + ((pixelColor & 0xFF0000) >> 16)));
				}

				x2 += downScale;
				x += downScale;
				outPixelIndex += outSkip;
			}

			// If the stride stopped short of outMaxY, emit the clamped last input row as the final
			// output row.
			if (outPixelIndex / outImage.Width == outMaxY)
			{
				x = (minX) + (maxY) * inImage.Width;
				x2 = (maxX) + (maxY) * inImage.Width;
				inRowIterator = x;
				for (inRowIterator = x; inRowIterator <= x2; inRowIterator += scale)
				{
					int pixelColor = inData[inRowIterator];
					outData[outPixelIndex++] = (short)(((pixelColor & 0xFF) + ((pixelColor & 0xFF00) >> 8) + ((pixelColor & 0xFF0000) >> 16)));
				}

				if (outPixelIndex % outImage.Width != rowAddition)
				{
					int pixelColor = inData[x2];
					outData[outPixelIndex++] = (short)(((pixelColor & 0xFF) + ((pixelColor & 0xFF00) >> 8) + ((pixelColor & 0xFF0000) >> 16)));
				}
			}
			return true;
		}

		static public void DrawMarker(Image<int> image, int x, int y, int color)
		{
			for (int row = y - 2; row <= y + 2; row++)
			{
				for (int col = x - 2; col <= x + 2; col++)
				{
					// Only the outline of the 5x5 square is drawn, so the centre pixel keeps its
					// value. Writes happen only where row and column are strictly between 0 and
					// the image size.
					if (col == x - 2 || col == x + 2 || row == y - 2 || row == y + 2)
					{
						if (col > 0 && col < image.Width && row > 0 && row < image.Height)
						{
							image.Data[row * image.Width + col] = color;
						}
					}
				}
			}
		}

		static public void MaxGrayscaleIntensity(Image<int> inImage, ref int x, ref int y, ref int maxIntensity)
		{
			x = 0;
			y = 0;
			maxIntensity = 0;
			int maxID = 0;

			int i = 0;
			int maxI = inImage.Width * inImage.Height;
			int[] data = inImage.Data;

			for (; i < maxI; i++)
			{
				// The strict comparison keeps the first maximum in scan order; if no pixel exceeds
				// 0, the result is 0 at (0, 0).
				if (maxIntensity < data[i])
				{
					maxID = i;
					maxIntensity = data[i];
				}
			}

			x = maxID % inImage.Width;
			y = maxID / inImage.Width;

			return;
		}

		static public void MaxGrayscaleIntensityOnArea(Image<int> inImage, int x0, int y0, int x1, int y1, ref int x, ref int y, ref int maxIntensity)
		{
			x = 0;
			y = 0;
			maxIntensity = 0;
			int maxID = 0;

			// Make sure point are in correct order. It's required for correct offset calculation.
			if (x0 > x1)
			{
				int t = x0; x0 = x1; x1 = t;
			}

			if (y0 > y1)
			{
				int t = y0; y0 = y1; y1 = t;
			}

			// Scans columns x0..x1-1 of rows y0..y1-1, or only row y0 when y0 equals y1. With
			// Width 10 and corners (2, 1) and (5, 3), indices 12..14 and 22..24 are scanned.
			int i = y0 * inImage.Width + x0;
			int inRowMax = i + x1 - x0;
			int i2Max = y1 * inImage.Width + x1;
			int[] data = inImage.Data;

			while (i < i2Max)
			{
				for (; i < inRowMax; i++)
				{
					if (maxIntensity < data[i])
					{
						maxID = i;
						maxIntensity = data[i];
					}
				}
				inRowMax += inImage.Width;
				
				if (inRowMax >= i2Max)
				{
					break;
				}
				
				i += inImage.Width - x1 + x0;
			}

			x = maxID % inImage.Width;
			y = maxID / inImage.Width;
		}

		static public void Multiply(Image<byte> inImage, double multiplicator, out Image<int> outImage)
		{
			outImage = new Image<int>(inImage.Width, inImage.Height);

			for (int i = 0, maxI = inImage.Width * inImage.Height; i < maxI; i++)
			{
				// Rounds each scaled value, so a 0/1 threshold image times 255 becomes 0 and 255.
				outImage.Data[i] = (int)System.Math.Round(inImage.Data[i] * multiplicator);
			}
		}

		static public void DrawLine(Image<int> inImage, int x0, int y0, int x1, int y1, int color)
		{
			int dx = Math.Abs(x0 - x1);
			int dy = Math.Abs(y0 - y1);

			// Orders the endpoints so the walk always advances along the longer axis.
			if ((dx >= dy && x0 > x1) || (dx < dy && y0 > y1))
			{
				int nt = x0; x0 = x1; x1 = nt;
				nt = y0; y0 = y1; y1 = nt;
			}

			int width = inImage.Width;
			int height = inImage.Height;

			int[] data = inImage.Data;
			
			// Works on flat indices, where an x step is 1 and a y step is Width. Both endpoints
			// must lie inside the image, since no index is bounds-checked.
			int startPoint = y0 * width + x0;
			int endPoint = y1 * width + x1;

			if (dx >= dy)
			{
				int yStep = (y0 < y1 ? width : -width);
				// EPSILON is the Bresenham error term: it drops by the minor extent each step, and
				// when it goes negative the walk takes a minor step and adds back the major
				// extent. From (0, 0) to (4, 2) with Width 10 it draws 0, 1, 12, 13 and 24.
				int EPSILON = dx / 2;
				while (startPoint != endPoint)
				{
					data[startPoint] = color;
					startPoint++;
					EPSILON -= dy;
					if (EPSILON < 0)
					{
						startPoint += yStep;
						EPSILON += dx;
					}
				}
			}
			else
			{
				int EPSILON = dy / 2;
				if (x0 < x1)
				{
					while (startPoint != endPoint)
					{
						data[startPoint] = color;
						startPoint += width;
						EPSILON -= dx;
						if (EPSILON < 0)
						{
							startPoint++;
							EPSILON += dy;
						}
					}
				}
				else
				{
					while (startPoint != endPoint)
					{
						data[startPoint] = color;
						startPoint += width;
						EPSILON -= dx;
						if (EPSILON < 0)
						{
							startPoint--;
							EPSILON += dy;
						}
					}
				}
			}
			// The loop stops on endPoint before drawing it, and equal endpoints draw only this
			// pixel.
			data[startPoint] = color;
		}

		public static short CalculateLineScore(Image<byte> inImage, int x0, int y0, int x1, int y1)
		{
			short lineScore = 0;

			int dx = Math.Abs(x0 - x1);
			int dy = Math.Abs(y0 - y1);

			if ((dx >= dy && x0 > x1) || (dx < dy && y0 > y1))
			{
				int nt = x0; x0 = x1; x1 = nt;
				nt = y0; y0 = y1; y1 = nt;
			}

			int width = inImage.Width;
			int height = inImage.Height;

			var data = inImage.Data;

			int startPoint = y0 * width + x0;
			int endPoint = y1 * width + x1;

			if (dx >= dy)
			{
				int yStep = (y0 < y1 ? width : -width);
				int EPSILON = dx / 2;
				while (startPoint != endPoint)
				{
					// Walks the same pixels as DrawLine and sums them; on a 0/1 threshold image
					// this counts the set pixels on the line, endpoint included.
					lineScore += data[startPoint];
					startPoint++;
					EPSILON -= dy;
					if (EPSILON < 0)
					{
						startPoint += yStep;
						EPSILON += dx;
					}
				}
			}
			else
			{
				int EPSILON = dy / 2;
				if (x0 < x1)
				{
					while (startPoint != endPoint)
					{
						lineScore += data[startPoint];
						startPoint += width;
						EPSILON -= dx;
						if (EPSILON < 0)
						{
							startPoint++;
							EPSILON += dy;
						}
					}
				}
				else
				{
					while (startPoint != endPoint)
					{
						lineScore += data[startPoint];
						startPoint += width;
						EPSILON -= dx;
						if (EPSILON < 0)
						{
							startPoint--;
							EPSILON += dy;
						}
					}
				}
				
			}

			lineScore += data[startPoint];

			return lineScore;
		}


	}
}
