/*
 * The record id and the application the record belongs to.
 */
namespace GALREVAN.Framework.Entities
{
    public class BaseIdEntity
    {
        public Guid Id { get; set; }

        public Guid ApplicationId { get; set; }
    }
}
