// Stand-in for the controllers' status LEDs (generic, WAGO PFC and BERT/Reder boards): the LEDs
// are hardware of the host, so on this machine each call is only written to the log.
namespace Lorralor.Assemble.Model.Compatibility
{
    public enum LEDState { ApplyAndConnect, FINDSchemaOrSDCard, NoCpuProgram, WaitingForSchema, NoSchemaLoaded, BusProgramming, ProcessStopped, FieldbusError, LED_ERR_ENABLED_SCHEMA, LED_ERR_ENABLED_NETWORK, LED_ERR_ENABLED_COMMUNICATION, Red }

    public enum LEDPFC { Normal, red, yellow, RestartTimer, LED_DEBUG_CONSOLE }

    public enum LEDBERT { Normal, Started, ONLINE }

    public static class LED
    {
        public static void SetState(LEDState state) { LogMfc.Debug("LED " + state); }

        public static void CheckWarning() { LogMfc.Debug("LED check warning"); }

        public static void ActivateGreen() { LogMfc.Debug("LED green on"); }

        public static void DeactivateGreen() { LogMfc.Debug("LED green off"); }
    }

    public static class LEDWAGO
    {
        public static void SetState(LEDPFC led) { LogMfc.Debug("LED PFC " + led); }

        public static void SetState(LEDPFC led, bool on) { LogMfc.Debug("LED PFC " + led + " " + on); }
    }

    public static class LEDReder
    {
        public static void SetState(LEDBERT led, bool on) { LogMfc.Debug("LED BERT " + led + " " + on); }

        public static void StartBlink(LEDBERT led) { LogMfc.Debug("LED BERT " + led + " blinks"); }
    }
}
