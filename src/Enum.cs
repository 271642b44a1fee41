/*
 * Defines enums for deploy channel, file download state, login outcome and result codes; only
 * ResultStatus is serializable and given explicit values.
 */
using System;
namespace QuaviRa.Launcher
{
    public enum DeployChannel
    {
        Production,
        Nightly,
        Stable,
        ReleaseCandidate,
        Weekly
    }
    public enum FileStatus
    {
        None,
        Downloading,
        Ready
    }

    public enum LoginStatus
    {
        OK,
        Invalid,
    }

    [Serializable]
    public enum ResultStatus
    {
        EXCEPTION = -2,
        ERROR = -1,
        /// <summary>
        /// Follows ERROR = -1, so OK is 0 and WARNING is 1.
        /// </summary>
        OK,
        WARNING,
        DISABLED = 10,
        INVALID_PRECOND = -3,
        NOT_FOUND = 60,
        NOT_VALIDATED = 61,
        EMPTY = 122,
        ALREADY_EXISTS = 123
    }
}
