namespace GALREVAN.Framework.Business
{
    /// <summary>
    /// The user on whose behalf a service call runs; the host fills it from its sign-in.
    /// </summary>
    public class RequestUser
    {
    }
}
