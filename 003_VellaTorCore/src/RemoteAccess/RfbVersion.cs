/*
 * Each value packs major and minor digits, so V3_8 is 38; zero means Unsupported.
 */
namespace VellaTor.Core.RemoteAccess;

public enum RfbVersion
{
    Unsupported = 0,
    V3_3 = 33,
    V3_7 = 37,
    V3_8 = 38,
}
