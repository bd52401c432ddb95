/*
 * Results a license activation attempt can report, either success or a failure kind.
 */
namespace DorteRia.Core.Services;

public enum ActivationOutcome
{
    Success,
    InvalidKey,
    LimitReached,
    NotFound,
    NetworkError,
    ServerError,
}
