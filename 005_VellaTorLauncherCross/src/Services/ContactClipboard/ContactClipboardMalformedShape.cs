/*
 * The ways a contact clipboard input's shape is rejected as malformed.
 */
namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal enum ContactClipboardMalformedShape
{
    NonObject,
    DuplicateField,
    InvalidFieldType,
    InvalidMetadata,
    DuplicateIdentity,
}
