namespace GALREVAN.Framework.Entities
{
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
