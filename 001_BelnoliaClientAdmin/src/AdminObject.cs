namespace Belnolia.Client.Admin
{
    /// <summary>
    /// Base of the client's administration objects: each one belongs to a parent object (null for
    /// the root).
    /// </summary>
    public abstract class AdminObject
    {
        private AdminObject parent;

        internal AdminObject(AdminObject parent)
        {
            this.parent = parent;
        }

        public AdminObject Parent
        {
            get
            {
                return this.parent;
            }
        }
    }
}
