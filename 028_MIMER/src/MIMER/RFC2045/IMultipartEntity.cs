/*
 * An entity whose body is split into a list of child entities.
 */
using System.Collections.Generic;

using MIMER.RFC822;

namespace MIMER.RFC2045
{
    public interface IMultipartEntity : IEntity
    {
        IList<IEntity> BodyParts
        {
            get;
            set;
        }
    }
}
