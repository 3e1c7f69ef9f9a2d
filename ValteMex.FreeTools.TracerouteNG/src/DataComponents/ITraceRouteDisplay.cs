namespace ValteMex.FreeTools.TracerouteNG.DataComponents
{
    /// <summary>
    /// What the program needs of the display while probing is paused for a path change.
    /// </summary>
    public interface ITraceRouteDisplay
    {
        bool ProbingPaused { get; set; }
        void RefreshFooter();
    }
}
