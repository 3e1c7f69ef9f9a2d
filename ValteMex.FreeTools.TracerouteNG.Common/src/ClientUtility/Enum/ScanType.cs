namespace ValteMex.NetPath.Client.Utility.Enum
{
    /// <summary>
    /// Probe kinds in the order the program steps through them; Icmp stays last.
    /// </summary>
    public enum ScanType
    {
        Tcp,
        Icmp
    }
}
