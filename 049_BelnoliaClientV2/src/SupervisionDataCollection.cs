using System;
using System.ComponentModel;
using System.Reflection;

namespace Belnolia.ClientV2
{
    /// <summary>
    /// A set of supervision values that bindings watch: on creation every property marked
    /// SupervisionAutoInitProperty gets a new instance of its type, so an item's value sets are
    /// never null.
    /// </summary>
    public class SupervisionDataCollection : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public SupervisionDataCollection()
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.IsDefined(typeof(SupervisionAutoInitPropertyAttribute), true))
                    property.SetValue(this, Activator.CreateInstance(property.PropertyType), null);
            }
        }

        protected void FirePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A supervised object (campaign, outbound activity...) with its own raw columns and its value
    /// sets.
    /// </summary>
    public class SupervisionItem : SupervisionDataCollection
    {
    }
}
