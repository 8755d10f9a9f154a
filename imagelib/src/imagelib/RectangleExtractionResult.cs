/*
 * Holds one candidate rectangle: a score with its four edges and four corner points; IsValid
 * requires both arrays present with exactly four entries, which a freshly constructed object never
 * meets.
 */
using System;
using geometryutils;

namespace imagelib
{
    public class RectangleExtractionResult
    {
        public int _score;
        public EdgeXY[] _edges;
        public SVector2d[] _nodes;

        public RectangleExtractionResult()
        {
            _score = 0;
            _edges = null;
            _nodes = null;
        }

        public Boolean IsValid
        {
            get
            {
                return (( _edges != null ) 
                        && (_nodes != null) 
                        && (_edges.Length == 4) 
                        && (_nodes.Length == 4));
            }
        }

    }
}
