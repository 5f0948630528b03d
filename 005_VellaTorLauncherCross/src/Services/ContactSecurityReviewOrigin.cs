namespace VellaTor.Launcher.Cross.Services;

internal enum ContactSecurityReviewOrigin { Clipboard, FileKeyChange, OfferKeyChange }
