/*
 * Result code that the section and element readers return; SUCCESS is its only member.
 */
namespace DeviceConfiguration
{
    public enum CfgResultCode
    {
        SUCCESS
    }
}
