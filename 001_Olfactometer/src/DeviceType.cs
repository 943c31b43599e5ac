/*
 * Lists the recognized device kinds, with Unknown first so it is the default value.
 */
namespace Olfactometer
{
    public enum DeviceType
    {
        Unknown,
        Evolution,
    }
}
