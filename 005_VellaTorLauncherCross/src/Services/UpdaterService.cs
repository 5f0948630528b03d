/*
 * Folder session actions, and the outcomes of revalidating an identity.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum FolderSessionAction { Seed, ClaimLegacy, RehomeVerifiedMembership, RejoinRequired }
internal enum IdentityRevalidationOutcome
{ Recovered, NoLongerNeeded, Exhausted, StoppedOnPermanentFailure }
