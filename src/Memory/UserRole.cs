/*
 * Holds the two role strings as constants.
 */
namespace ValneRo.Memory
{
    // User roles.
    public static class UserRole
    {
        public const string Admin = "admin";
        public const string Member = "member";
    }
}
