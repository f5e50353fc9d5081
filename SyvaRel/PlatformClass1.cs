/*
 * Declares PlatformClass1, an empty public class without members.
 */
namespace SyvaRel
{
    public class PlatformClass1
    {
    }
}
