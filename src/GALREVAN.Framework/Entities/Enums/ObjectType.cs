/*
 * ACL subject kinds, a user or a role, for ACLItem.objectType.
 */
namespace GALREVAN.Framework.Entities.Enums
{
    public static class ObjectType
    {
        public const string USER = "USER";

        public const string ROLE = "ROLE";
    }
}
