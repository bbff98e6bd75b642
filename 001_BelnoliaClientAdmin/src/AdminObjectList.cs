using System.Collections.ObjectModel;

namespace Belnolia.Client.Admin
{
    /// <summary>
    /// A list of administration objects of one kind.
    /// </summary>
    public class AdminObjectList<T> : Collection<T> where T : AdminObject
    {
    }
}
