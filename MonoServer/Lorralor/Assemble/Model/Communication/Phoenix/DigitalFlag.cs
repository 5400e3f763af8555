/*
 * Bit flags for up to 32 digital pins, where Pin n is bit n−1 of a uint, so several pins combine
 * with OR; for example, Pin1 | Pin3 is 5.
 */
using System;

namespace Lorralor.Assemble.Model.Communication.Phoenix
{
    [Flags]
	internal enum DigitalFlag : uint
    {
        None = 0,
        Pin1=1,
        Pin2=2,
        Pin3=4,
        Pin4=8,
        Pin5=16,
        Pin6=32,
        Pin7=64,
        Pin8=128,
        Pin9=256,
        Pin10=512,
        Pin11=1024,
        Pin12=2048,
        Pin13=4096,
        Pin14=8192,
        Pin15=16384,
        Pin16=32768,
        Pin17=65536,
        Pin18=131072,
        Pin19=262144,
        Pin20=524288,
        Pin21=1048576,
        Pin22=2097152,
        Pin23=4194304,
        Pin24=8388608,
        Pin25=16777216,
        Pin26=33554432,
        Pin27=67108864,
        Pin28=134217728,
        Pin29=268435456,
        Pin30=536870912,
        Pin31=1073741824,
        /// <summary>
        /// Pin32 is the top bit, 2147483648, which does not fit in an int; that is why the enum is
        /// backed by uint.
        /// </summary>
        Pin32=2147483648,
    }
}
