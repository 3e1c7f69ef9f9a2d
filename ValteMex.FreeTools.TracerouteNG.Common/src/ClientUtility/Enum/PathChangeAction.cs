namespace ValteMex.NetPath.Client.Utility.Enum
{
    /// <summary>
    /// What the program does when the path to the destination changes.
    /// </summary>
    public enum PathChangeAction
    {
        Notify,
        Terminate,
        Warn
    }
}
