namespace VellaTor.Launcher.Cross.Services;

/// <summary>Where a contact security review was opened from; ContactMenu is the contact's own menu in the contact book.</summary>
internal enum ContactSecurityReviewOrigin { Clipboard, FileKeyChange, OfferKeyChange, ContactMenu }
