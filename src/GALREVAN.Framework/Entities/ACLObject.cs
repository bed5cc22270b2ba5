namespace GALREVAN.Framework.Entities
{
    /// <summary>
    /// Access control list of an object: who (a user or a role) may do what with it.
    /// </summary>
    public class ACLObject
    {
        public List<ACLItem> ACLItems { get; set; } = new List<ACLItem>();
    }

    public class ACLItem
    {
        /// <summary>The user id or role code.</summary>
        public string objectId { get; set; }

        /// <summary><see cref="Enums.ObjectType"/>.</summary>
        public string objectType { get; set; }

        /// <summary><see cref="Enums.AccessType"/>.</summary>
        public string accessType { get; set; }
    }
}
