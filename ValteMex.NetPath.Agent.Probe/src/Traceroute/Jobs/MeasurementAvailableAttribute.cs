/*
 * Attribute that marks its target with one flag saying whether a measurement is available; the
 * internal constructor limits its use to this assembly.
 */
using System;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    internal class MeasurementAvailableAttribute : Attribute
    {

        #region Properties

        public bool MeasurementAvailable { get; private set; }

        #endregion

        #region Constructor
        internal MeasurementAvailableAttribute(bool measurementAvailable)
        {
            MeasurementAvailable = measurementAvailable;
        }
        #endregion
    }
}
