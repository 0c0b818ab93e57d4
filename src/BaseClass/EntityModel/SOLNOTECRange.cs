/*
 * Min, max and step of a numeric value; a host prints them beside the reading, as in "26-40 step
 * 0.5".
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECRange
    {
        double _min;
        double _max;
        double _step;

        public double min { get { return _min; } set { _min = value; } }

        public double max { get { return _max; } set { _max = value; } }

        public double step { get { return _step; } set { _step = value; } }
    }
}
