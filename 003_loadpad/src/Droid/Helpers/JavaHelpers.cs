/*
 * Converts between .NET Guid and Java UUID through their string forms, and compares them the same
 * way.
 */
using Java.Util;

namespace loadpad.Droid.Helpers
{
    public static class JavaHelpers
    {
        public static UUID FromGuid(this System.Guid guid)
        {
            return UUID.FromString(guid.ToString());
        }

        public static System.Guid FromUuid(this UUID uuid)
        {
            // A null UUID maps to Guid.Empty instead of throwing.
            if (uuid == null)
            {
                return System.Guid.Empty;
            }
            return System.Guid.Parse(uuid.ToString());
        }

        public static bool AreEqual(System.Guid guid, UUID uuid)
        {
            return guid.ToString() == uuid.ToString();
        }

        /// <summary>
        /// An extension overload that swaps the arguments and delegates to the static comparison.
        /// </summary>
        public static bool AreEqual(this UUID uuid, System.Guid guid)
        {
            return AreEqual(guid, uuid);
        }
    }
}
