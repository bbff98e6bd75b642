using System;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// Marks a payload whose members given in a request body are recorded (ApiHelper), so that an
    /// update only changes them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class TrackModifiedPropertiesAttribute : Attribute
    {
        public TrackModifiedPropertiesAttribute(bool track)
        {
            Track = track;
        }

        public bool Track { get; private set; }
    }
}
