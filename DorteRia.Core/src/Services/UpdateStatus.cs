/*
 * States of an update check, from unknown or checking to result or failure kinds.
 */
namespace DorteRia.Core.Services;

public enum UpdateStatus
{
    Unknown,
    Checking,
    UpToDate,
    Available,
    NetworkError,
    ServerError,
}
