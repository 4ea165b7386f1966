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
