/*
 * Holds the permission name "execute" as a shared constant.
 */
namespace OleDbHelper
{
    public class DatabaseServerPermissions
    {
        public const string Execute = "execute";
    }
}
