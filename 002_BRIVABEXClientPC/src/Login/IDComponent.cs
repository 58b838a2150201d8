/*
 * Internal enum naming four attributes, from drive serial number to user name.
 */
namespace BRIVABEX.ClientPC.Login
{
    enum IdComponent
    {
        SystemDriveSerialNumber,
        ProcessorId,
        MotherboardSerialNumber,
        UserName
    }
}
