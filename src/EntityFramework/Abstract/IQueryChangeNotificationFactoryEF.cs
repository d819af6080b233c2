/*
 * Contract for getting an EF-aware query change notification object.
 */
namespace Platform.EntityFramework.Abstract
{
    public interface IQueryChangeNotificationFactoryEF
    {
        IQueryChangeNotificationEF Create();
    }
}
