/*
 * Holds one labelled value shown among a transfer's details, optionally selectable.
 */
namespace VellaTor.Launcher.Cross;

public sealed record TransferDetailFact(string Label, string Value, bool IsSelectable = false);
