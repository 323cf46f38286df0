/*
 * Abstract base for receiver units on the keyed Mash transport. Each subclass supplies its own
 * FrequencyParameter, and initialisation registers one comms-failure alarm.
 */
using CfpLibrary.Alarms;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using Microsoft.Extensions.DependencyInjection;
using System.Net;

namespace CfpLibrary.SubSystems
{
    public abstract class DorrivioReceiver(
        [FromKeyedServices(TransportType.Mash)] ITransport transport,
        IPAddress ipAddress)
        : ConnectedSubSystem(transport, ipAddress)
    {
        public abstract CfpParameter FrequencyParameter { get; protected set; }

        public bool SeparateDecoderInstalled { get; set; } = true;

        #region Lifecycle

        /// <summary>
        /// A derived class that overrides this must call it or register the comms alarm itself,
        /// because that alarm is added only here.
        /// </summary>
        public override void Initialise(ICfpApplication system) => RegisterAlarms(system);

        private void RegisterAlarms(ICfpApplication system)
        {
            system.RegisterAlarm(new Alarm("Receiver - internal comms failure", sys => CommsAlarmActive));
        }

        #endregion
    }
}
