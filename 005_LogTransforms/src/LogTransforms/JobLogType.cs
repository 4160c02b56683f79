/*
 * Lists job log entry kinds with fixed values 0 to 4; a default value reads as Error.
 */
namespace LogTransforms
{
    public enum JobLogType
    {
        Error = 0
            , Warning = 1
            , Message = 2
            , File = 3
            , Exception = 4
    }
}
