/*
 * Classifies how a hop answered. Each status has a fixed number, a serialized name and a
 * description equal to the member name, and a MeasurementAvailable flag that is false only for
 * None and Timeout.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    public enum HopStatus
    {
        [EnumMember(Value = "None")]
        [Description("None")]
        [MeasurementAvailable(false)]
        None = 0,
        [EnumMember(Value = "Timeout")]
        [Description("Timeout")]
        [MeasurementAvailable(false)]
        Timeout = 1,
        [EnumMember(Value = "StartingPoint")]
        [Description("StartingPoint")]
        [MeasurementAvailable(true)]
        StartingPoint = 2,
        [EnumMember(Value = "Reset")]
        [Description("Reset")]
        [MeasurementAvailable(true)]
        Reset = 3,
        [EnumMember(Value = "Reachable")]
        [Description("Reachable")]
        [MeasurementAvailable(true)]
        Reachable = 4,
        [EnumMember(Value = "AckIcmp")]
        [Description("AckIcmp")]
        [MeasurementAvailable(true)]
        AckIcmp = 5,
    }
}
