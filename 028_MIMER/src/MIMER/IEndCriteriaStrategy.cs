/*
 * Pluggable check of a char buffer and size for end of input.
 */
namespace MIMER
{
    public interface IEndCriteriaStrategy
    {
        bool IsEndReached(char[] data, int size);
    }
}
