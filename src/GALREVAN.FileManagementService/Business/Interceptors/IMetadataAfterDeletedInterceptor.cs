/*
 * Declares no members, so implementing it requires nothing of a class.
 */
namespace GALREVAN.FileManagementService.Business.Interceptors
{
    public interface IMetadataAfterDeletedInterceptor
    {
    }
}
