/*
 * Declares an internal class with no members in the loadpad.Classes namespace.
 */
namespace loadpad.Classes
{
    internal class SupportSincronizationClass
    {
    }
}
