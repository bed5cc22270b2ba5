/*
 * Access-level strings used as ACLItem.accessType values.
 */
namespace GALREVAN.Framework.Entities.Enums
{
    public static class AccessType
    {
        public const string Editable = "Editable";

        public const string Manage = "Manage";
    }
}
