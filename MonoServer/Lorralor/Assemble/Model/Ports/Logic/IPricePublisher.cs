using System;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// A port that publishes its price schedule to the ports linked to it.
    /// </summary>
    public interface IPricePublisher
    {
        event EventHandler<EntsoEPriceScheduleChangedEventArgs> PriceScheduleChanged;

        void TriggerPriceScheduleChangedForCurrentValues();
    }
}
