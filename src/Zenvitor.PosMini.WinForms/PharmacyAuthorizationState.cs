/*
 * Enumerates the authorization states. Draft is the default value.
 */
namespace Zenvitor.PosMini.WinForms;

internal enum PharmacyAuthorizationState
{
    Draft,
    Submitting,
    Authorized,
    Rejected,
    InReview,
    Unknown,
    Cancelling,
    Cancelled
}
