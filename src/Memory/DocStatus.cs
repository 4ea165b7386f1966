/*
 * Holds the three status strings; KnowledgeDoc.Status defaults to the Pending value.
 */
namespace ValneRo.Memory
{
    // Document lifecycle states.
    public static class DocStatus
    {
        public const string Pending = "pending";
        public const string Approved = "approved";
        public const string Discarded = "discarded";
    }
}
