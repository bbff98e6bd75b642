/*
 * Lets an implementer report whether it acts as a null placeholder.
 */
namespace MIMER
{
    internal interface INullObject
    {
        bool IsNull();
    }
}
