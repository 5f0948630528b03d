// Trial placeholder (mw branch only): delete when the real ReplacementEpochMintRunner is written.
namespace VellaTor.Launcher.Cross;

internal sealed class ReplacementEpochMintRunner { }
