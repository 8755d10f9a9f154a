using System;
using System.IO;

namespace jpeginfo
{
  public class jpeginfo
  {
    public struct StartOfFrame
    {
      public byte precision;
      public UInt16 height;
      public UInt16 width;
      public byte components;
    }

    private bool _isJpeg;
    private StartOfFrame _startOfFrame;
    private BinaryReader _binaryReader;
    private bool _isLittleEndian;

    public jpeginfo(Stream imageStream)
    {
      // JPEG stores multi-byte values big-endian, so ReadUInt16 swaps bytes on a little-endian
      // host.
      _isLittleEndian = false;
      _binaryReader = new BinaryReader(imageStream);

      if(!CheckStartOfImage())
	{
	  _isJpeg = false;
	  return;
	}
      else
	_isJpeg = true; // Good JPEG

      ScanJPEG();
    }

    // Scans a JPEG for segment markers
    private void ScanJPEG()
    {
      byte b;
      byte segment;
      long position;
      UInt16 segmentLen;

      while(true)
	{

	  /* Return if there is no room left for a marker and its length */
	  if(_binaryReader.BaseStream.Length - _binaryReader.BaseStream.Position < 4)
	    return;

	  /* Read a byte, return if not 255 which is the markers start byte */
	  b = _binaryReader.ReadByte();
	  // Any byte other than 0xFF ends the scan, so padding or entropy-coded data after the last
	  // header stops it quietly.
	  if(b != 0xff)
	    return;

	  /* Read the marker-type byte */
	  segment = _binaryReader.ReadByte();

	  /* Save the current position for length calculation */
	  position = _binaryReader.BaseStream.Position;

	  /* Grab the segment length */
	  segmentLen = ReadUInt16();

	  /* The length includes its own two bytes and must end inside the stream */
	  if(segmentLen < 2 || position + segmentLen > _binaryReader.BaseStream.Length)
	    return;

	  switch(segment)
	    {
	    // Every start-of-frame marker (baseline, extended, progressive, lossless; 0xC4, 0xC8 and
	    // 0xCC are other segments) fills the frame data.
	    case 0xc0: case 0xc1: case 0xc2: case 0xc3: case 0xc5: case 0xc6: case 0xc7:
	    case 0xc9: case 0xca: case 0xcb: case 0xcd: case 0xce: case 0xcf:
	      // Eight bytes cover the two length bytes plus the six fields ReadStartOfFrame takes, so
	      // a shorter segment cannot overrun into the next one.
	      if(segmentLen >= 8)
		_startOfFrame = ReadStartOfFrame();
	      break;
	    }

	  /* Calculate the next position (current position + chunk length) and move there */
	  _binaryReader.BaseStream.Seek(position + segmentLen, System.IO.SeekOrigin.Begin);
	}
    }

    private bool CheckStartOfImage()
    {
      if(_binaryReader.BaseStream.Length - _binaryReader.BaseStream.Position < 2)
	return false;

      // The image must open with 0xFF 0xD8 read big-endian; otherwise nothing else is read.
      return ReadUInt16() == 0xffd8;
    }

    public StartOfFrame ReadStartOfFrame()
    {
      StartOfFrame sof;

      sof.precision = _binaryReader.ReadByte();
      sof.height = ReadUInt16();
      sof.width = ReadUInt16();
      sof.components = _binaryReader.ReadByte();

      return sof;
    }

    // Reads 2 bytes and converts them to a UInt16 respecting our Endian setting
    private UInt16 ReadUInt16()
    {
      byte[] bytes = _binaryReader.ReadBytes(2);
      if (bytes.Length < 2)
	throw new EndOfStreamException();

      return ToUInt16(bytes);
    }

    private UInt16 ToUInt16(byte[] byteArray)
    {
      // This reverses the array in place, so callers must not reuse it.
      if (_isLittleEndian != BitConverter.IsLittleEndian)
	{
	  Array.Reverse(byteArray);
	}

      return BitConverter.ToUInt16(byteArray, 0);
    }


    /// <summary>
    /// When this is false, every other property stays zero.
    /// </summary>
    public bool IsJpeg
    {
      get { return _isJpeg; }
    }

    public UInt32 Width
    {
      get { return _startOfFrame.width; }
    }

    public UInt32 Height
    {
      get { return _startOfFrame.height; }
    }

    public byte Components
    {
      get { return _startOfFrame.components; }
    }

    public byte Precision
    {
      get { return _startOfFrame.precision; }
    }
  }
}
