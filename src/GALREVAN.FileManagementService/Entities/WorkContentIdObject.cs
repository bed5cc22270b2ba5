/*
 * Only the Id and ApplicationId of a work content, as ListIdObjectsAsync returns them.
 */
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Entities
{
    public class WorkContentIdObject : BaseIdEntity
    {
    }
}
