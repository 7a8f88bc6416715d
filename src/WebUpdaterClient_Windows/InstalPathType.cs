/*
 * Lists the three install path kinds a caller can choose between.
 */
namespace WebUpdaterClient_Windows
{
    public enum InstalPathType
    {
        ProjectDestination,
        ProjectDestination_SubFolder,
        ApplicationData
    }
}
