/*
 * Presents the PWM channels of several TLC59711 devices as one flat list. Index 0 is the first
 * device's first channel, and indices continue through each device in turn. The constructor builds
 * the map once from each device's channel count. Later reads and writes go straight to the owning
 * device's Channels, with nothing copied.
 */
namespace Lorralor.Assemble.Model.Communication.Raspberry.IO.Components.Controllers.Tlc59711
{
    using System;
    using System.Collections.Generic;

    internal sealed class Tlc59711ClusterChannels : IPwmChannels
    {
        private readonly List<Mapping> deviceMap = new List<Mapping>();

        /// <summary>
        /// Null entries in the sequence are skipped. With two devices reporting 12 channels each,
        /// Count is 24, index 12 maps to the second device's channel 0 and index 13 to its channel
        /// 1.
        /// </summary>
        public Tlc59711ClusterChannels(IEnumerable<ITlc59711Device> devices)
        {
            if (devices == null)
                throw new ArgumentNullException(nameof(devices));

            foreach (ITlc59711Device device in devices)
            {
                if (device == null)
                    continue;

                for (int channelIndex = 0; channelIndex < device.Channels.Count; channelIndex++)
                {
                    deviceMap.Add(new Mapping(device, channelIndex));
                }
            }
        }

        public ushort this[int index]
        {
            get => Get(index);
            set => Set(index, value);
        }

        public int Count => deviceMap.Count;

        /// <summary>
        /// An index outside 0 to Count - 1 throws from the list indexer, in both Get and Set.
        /// </summary>
        public ushort Get(int index)
        {
            Mapping mapping = deviceMap[index];
            return mapping.Device.Channels[mapping.ChannelIndex];
        }

        public void Set(int index, ushort value)
        {
            Mapping mapping = deviceMap[index];
            mapping.Device.Channels[mapping.ChannelIndex] = value;
        }

        private readonly struct Mapping
        {
            private readonly ITlc59711Device device;
            private readonly int channelIndex;

            public Mapping(ITlc59711Device device, int channelIndex)
            {
                this.device = device;
                this.channelIndex = channelIndex;
            }

            public ITlc59711Device Device => device;

            public int ChannelIndex => channelIndex;
        }
    }
}
