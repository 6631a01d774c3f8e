/*
 * Contract for a versioned section that is read from a byte slice and written back to bytes.
 */
namespace DeviceConfiguration.Sections
{
    public interface IBodySection
    {
        uint GetVersion();
        CfgResultCode FromByteArray(uint version, byte[] bytes, int offset, int size);
        byte[] ToByteArray(uint version);
    }
}
