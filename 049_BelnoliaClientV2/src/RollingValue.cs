/*
 * Plain fields for a value's current, minimum, maximum, sum and sample count.
 */
namespace Belnolia.ClientV2
{
    class RollingValue<T>
    {
        public T Current;
        public T Minimum;
        public T Maximum;
        public T Sum;
        public int Samples;
    }
}
