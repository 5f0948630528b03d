// Trial placeholder (mw branch only): delete when the real IncomingContactBatchOfferLedger is written.
namespace VellaTor.Launcher.Cross;

internal sealed class IncomingContactBatchOfferLedger { }
