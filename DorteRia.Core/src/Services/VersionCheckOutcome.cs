/*
 * Three results of fetching version data: success, network error, server error.
 */
namespace DorteRia.Core.Services;

public enum VersionCheckOutcome
{
    Success,
    NetworkError,
    ServerError,
}
