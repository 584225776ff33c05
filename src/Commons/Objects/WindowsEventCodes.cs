/*
 * The event ids of the client's Windows event log entries; each number is written as the entry's
 * event id.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public enum WindowsEventCodes
    {
        ERROR_DRIVER_CRASH_PROVIDER = 7220,
        ERROR_UNABLE_TO_DETERMINE_MINIDUMP_FOLDER = 7221,
        ERROR_DRIVER_CRASH_8_LINES_PROCESS_MINIDUMP_FILE = 7222,
        ERROR_DRIVERQUERY_GET_DRIVERPATH_EX = 7230,
        ERROR_DRIVERQUERY_GET_DRIVERVERSION_NULL = 7231,
        ERROR_DRIVERQUERY_GET_DRIVERVERSION_EX = 7232,
        ERROR_DRIVERQUERY_SEARCHDRIVER_TOP = 7233,
        ERROR_DRIVERQUERY_NOTFOUND = 7234,
        ERROR_DRIVERQUERY_GETRESULT_EX = 7235,
        ERROR_DRIVERQUERY_SAVERESULT_EX = 7236
    }
}
