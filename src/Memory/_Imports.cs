namespace ValneRo.Memory
{
    // User roles.
    public static class UserRole
    {
        /// <summary>
        /// Roles are stored and compared as these lowercase strings, so changing a value breaks
        /// matching against existing data.
        /// </summary>
        public const string Admin = "admin";
        public const string Member = "member";
    }

    // Document lifecycle states.
    public static class DocStatus
    {
        /// <summary>
        /// Status values are plain strings; renaming one orphans records already saved with the old
        /// text.
        /// </summary>
        public const string Pending = "pending";
        public const string Approved = "approved";
        public const string Discarded = "discarded";
    }
}

namespace ValneRo.Meeting
{
    // Meeting inference dispatch paths.
    public enum MeetingInferencePath
    {
        FullAnalysis,
        Slice,
        Rejected,
    }
}
