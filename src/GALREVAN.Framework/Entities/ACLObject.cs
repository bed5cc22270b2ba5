namespace GALREVAN.Framework.Entities
{
    /// <summary>
    /// Access control list of an object: who (a user or a role) may do what with it.
    /// </summary>
    public class ACLObject
    {
        public List<ACLItem> ACLItems { get; set; } = new List<ACLItem>();
    }
}
