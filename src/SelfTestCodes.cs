/*
 * Named self-test codes; each nonzero value is a distinct single bit.
 */
namespace ObsaVio.DeviceDiscovery
{
    internal enum SelfTestCodes
    {
        None = 0,
        Short = 1,
        Extended = 2,
        Abort = 4,
        Default = 8
    }
}
