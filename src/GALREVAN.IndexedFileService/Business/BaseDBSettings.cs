/*
 * Declares three empty subclasses of DBSettings, so each database's settings exist as a separate
 * type.
 */
using GALREVAN.Framework.Common.Configs;

namespace GALREVAN.IndexedFileService.Business
{
    public class BaseServiceDBSettings : DBSettings
    {
    }

    public class FilenetDBSettings : DBSettings
    {
    }

    public class WarehouseDBSettings : DBSettings
    {
    }
}
