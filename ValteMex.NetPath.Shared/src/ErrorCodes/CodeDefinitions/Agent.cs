/*
 * Supplies the fixed numeric error codes for agent deployment, status and subscriber failures,
 * reached through Codes.Agent; each property getter returns a literal, so the object holds no
 * state and any instance gives the same numbers.
 */
namespace ValteMex.NetPath.Shared.ErrorCodes.CodeDefinitions
{
    public class Agent
    {
        /// <summary>
        /// Internal, so code outside this assembly gets an instance only through Codes.Agent.
        /// </summary>
        internal Agent()
        {
        }

        public int DeploymentFailedServiceNotResponding { get { return 30000; } }
        public int HasUnknownConnectionStatus { get { return 30001; } }
        public int IsUninstalledDeployItAgain { get { return 30002; } }
        public int HasUnkwnonStatus { get { return 30003; } }
        public int PluginDeploymentFailed { get { return 30004; } }
        public int HasUnkwnonPluginStatus { get { return 30005; } }
        public int WrongIndicationSourceInstancePropertiesShouldNotBeNull { get { return 30006; } }
        public int PluginSubscriberProvidedArgumentsAreNotIntegers { get { return 30007; } }
        public int PluginSubscriberGotExceptionWhenProcessingIncomingIndication { get { return 30008; } }
        public int SubscriberGotExceptionWhenProcessingIncomingIndication { get { return 30009; } }
        public int TestingAgentCredentialsFailed { get { return 30010; } }
        public int DeploymentFailed { get { return 30011; } }
    }
}
