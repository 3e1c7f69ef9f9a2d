/*
 * Exposes each of the eight error-code categories from one static entry point: each property, such
 * as Codes.Data, constructs a new stateless definition object on each read, and that object's
 * getters return the fixed numbers. The private range constants set 10000-wide blocks, General
 * from 0 and Probe from 10000 up to Api from 70000, with End at Int32.MaxValue closing the last
 * block.
 */
using System;
using ValteMex.NetPath.Shared.ErrorCodes.CodeDefinitions;

namespace ValteMex.NetPath.Shared.ErrorCodes
{
    public static class Codes
    {
        #region private int definitions
        // basic definitions
        private const int GeneralRange = 0;
        private const int ProbeRange = 10000;
        private const int BgpRange = 20000;
        private const int AgentRange = 30000;
        private const int GraphRange = 40000;
        private const int IntegrationRange = 50000;
        private const int DataRange = 60000;
        private const int ApiRange = 70000;
        private const int End = Int32.MaxValue;

        #endregion
        /// <summary>
        /// No caching: two reads of Codes.General give two distinct objects, which is harmless
        /// because the class has no fields.
        /// </summary>
        public static General General { get
            {
                return new General();
            }
        }
            
        public static Probe Probe
        {
            get
            {
                return new Probe();
            }
        }
        public static Bgp Bgp
        {
            get
            {
                return new Bgp();
            }
        }
        public static Agent Agent
        {
            get
            {
                return new Agent();
            }
        }
        public static Graph Graph
        {
            get
            {
                return new Graph();
            }
        }
        public static Integration Integration
        {
            get
            {
                return new Integration();
            }
        }
        public static Data Data
        {
            get
            {
                return new Data();
            }
        }
        public static Api Api
        {
            get
            {
                return new Api();
            }
        }
    }
}
