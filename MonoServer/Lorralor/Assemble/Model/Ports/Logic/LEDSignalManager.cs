/*
 * Keeps a lock-guarded table of named LED signal sequences, each parsed from a compact text
 * definition into LEDStep objects that carry timing, colour and hardware register values. The
 * static constructor seeds the table with the built-in SISSY definition. Callers then read,
 * replace or remove sequences by name, and each successful change raises StepsChanged. Parsing
 * splits the text into comma-separated steps, each step into four bar-separated fields, and each
 * colour block into semicolon-separated numbers, collecting per-step errors into one message
 * instead of stopping. Two helpers derive register values: one packs colours and phase counts into
 * a 16-bit override word, the other converts milliseconds to ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public static class LEDSignalManager
    {
        #region Constants

        /// <summary>
        /// Bit 0 of the override word marks it active. Bits 1-3 hold the primary colour's red,
        /// green and blue flags and bits 4-6 the secondary's, each set when that channel is above
        /// zero.
        /// </summary>
        private const ushort RGB_OVERRIDE_ACTIVE = 1;
        private const ushort P1_RED = 1 << 1;
        private const ushort P1_GREEN = 1 << 2;
        private const ushort P1_BLUE = 1 << 3;
        private const ushort P2_RED = 1 << 4;
        private const ushort P2_GREEN = 1 << 5;
        private const ushort P2_BLUE = 1 << 6;

        /// <summary>
        /// Phase unit for the override word: a block duration is counted in 250 ms phases minus
        /// one, capped at PHASE_MAX so it fits four bits.
        /// </summary>
        private const int PHASE_MS = 250;
		private const int PHASE_MAX = 15; //=4bit
		
        public const string StepsNameSISSY = "SISSY";
        /// <summary>
        /// Built-in sequence in the format ParseSignalDefinitions reads: steps separated by commas,
        /// each minDisplayMs|T or F|primary block|secondary block, and each block R;G;B;durationMs
        /// with an optional repeat count.
        /// </summary>
        private const string SissyLEDSignalDefinition = "0|f|0;0;0;500|0;0;0;500,1000|t|255;255;0;500|0;0;0;500,0|t|255;255;0;500|255;0;0;500,0|f|0;255;0;500|0;0;0;0,0|f|255;0;0;500|0;0;0;0,0|t|255;0;0;500|0;0;0;500,0|t|0;255;0;500|0;0;0;500,0|f|255;255;255;500;4|0;0;0;500;4,0|f|255;255;255;500;3|255;0;0;500;3,0|t|0;0;255;500;4|255;255;255;500;4,1000|f|0;0;255;500|0;0;0;0,500|t|0;0;255;500|0;0;0;500,1000|t|0;0;255;500|255;0;0;500,1|t|0;0;255;500|0;255;0;500,2000|t|0;0;255;500|0;255;0;500,0|f|255;0;255;500|0;0;0;0";
        #endregion Constants

        #region Properties
        /// <summary>
        /// Parsed sequences keyed by name with the default case-sensitive comparer; every read and
        /// write below goes through _lockObject.
        /// </summary>
        private static Dictionary<String, LEDStep[]> _parsedDefinitions { get; set; }
        #endregion Properties

        static object _lockObject;
		static LEDSignalManager() //static constructor
		{
			// SISSY is stored even when some of its steps failed, because errors are only logged;
			// the failed steps' slots are then null.
			_lockObject = new object();
            lock (_lockObject)
            {
                _parsedDefinitions = new Dictionary<string, LEDStep[]>();
                string stepDefinitionError;
                try
                {
                    _parsedDefinitions.Add(StepsNameSISSY, ParseSignalDefinitions(SissyLEDSignalDefinition, out stepDefinitionError));
                    if (!String.IsNullOrEmpty(stepDefinitionError))
                    {
                        LogMfc.Debug("LEDSignalManager init SISSY error " + stepDefinitionError);
                    }
                }
                catch (Exception e)
                {
                    LogMfc.DebugExc("LEDSignalManager init SISSY", e);
                }
            }
        }

        public static Lorralor.Assemble.Model.Common.RssEventHandler StepsChanged;
        private static void OnStepsChanged(string name)
        {
            if (StepsChanged != null)
                StepsChanged(name);
        }

        /// <summary>
        /// Returns the stored array itself, or null for an unknown name; a null name makes
        /// Dictionary.ContainsKey throw.
        /// </summary>
        public static LEDStep[] GetStepsByName(string name)
        {
            lock (_lockObject)
            {
                if (_parsedDefinitions.ContainsKey(name))
                    return _parsedDefinitions[name];
                else
                    return null;
            }
        }

        public static string AddOrUpdateStepsByName(string name, string stepDefinition)
        {
            lock (_lockObject)
            {
                // A null definition is parsed as an empty string, which yields one step with one
                // part and so the error "step 1 is invalid, parts.length=1".
                var steps = ParseSignalDefinitions(stepDefinition ?? string.Empty, out string stepDefinitionError);
                // Stores only when the error text is empty, so a definition with any bad step
                // leaves the previous entry untouched; the returned text is empty on success.
                if (string.IsNullOrEmpty(stepDefinitionError))
                {
                    if (_parsedDefinitions.ContainsKey(name))
                        _parsedDefinitions[name] = steps;
                    else
                        _parsedDefinitions.Add(name, steps);
                    // Handlers run while the lock is held, so other threads calling into the
                    // manager wait until they return.
                    OnStepsChanged(name);
                }

                return stepDefinitionError;
            }
        }

        public static void RemoveStepsByName(string name)
        {
            lock (_lockObject)
            {
                // StepsChanged is raised only when an entry was actually removed.
                if (_parsedDefinitions.ContainsKey(name))
                {
                    _parsedDefinitions.Remove(name);
                    OnStepsChanged(name);
                }
            }
        }

        /// <summary>
        /// Parses the signal definitions
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="parseResult">The parse result.</param>
        private static LEDStep[] ParseSignalDefinitions(string input,
            out string parseResult)
        {
            var steps = input.Split(',');
            StringBuilder errors = new StringBuilder();
            // One slot per comma-separated step; a step that fails any check is reported and its
            // slot stays null.
            var retVal = new LEDStep[steps.Length];
            for (int i = 0; i < steps.Length; i++)
            {
                var parts = steps[i].Split('|');
                if (parts.Length != 4)
                {
                    StepErrorBegin(errors, i);
                    errors.Append("parts.length=");
                    errors.Append(parts.Length);
                    continue;
                }
                // Mode is trimmed and upper-cased, so "t" and " F" pass; T later sets
                // SyncRequired.
                var mode = parts[1].Trim().ToUpper();
                if (mode != "T" && mode != "F")
                {
                    StepErrorBegin(errors, i);
                    errors.Append("mode=");
                    errors.Append(mode);
                    continue;
                }


                try
                {
                    var displayMs = int.Parse(parts[0]);
                    var primaryColorBlock = ParseColorBlock(parts[2]);
                    var secondaryColorBlock = ParseColorBlock(parts[3]);

                    // Colours toggle only when the two blocks differ in ARGB and the secondary
                    // lasts longer than 0 ms; SyncronMs is the full cycle, primary plus secondary
                    // duration.
                    var step = new LEDStep()
                    {
                        MinDisplayMs = displayMs,
                        ToggleColors = (primaryColorBlock.Color.ToArgb() != secondaryColorBlock.Color.ToArgb())
                            && secondaryColorBlock.Duration > 0,
                        SyncRequired = (mode == "T"),
                        Transitions = new LEDTransition[] { primaryColorBlock, secondaryColorBlock },
                        SyncronMs = primaryColorBlock.Duration + secondaryColorBlock.Duration

                    };
                    // Must follow the initializer because GetRgbOverride reads ToggleColors; it
                    // may also overwrite the secondary transition's colour with the primary's.
                    step.RGBOverride = GetRgbOverride(step);
                    // Cycle in ticks plus 4; for 500+500 ms, 1000*125/8 = 15625, giving 15629.
                    step.LEDPeriod = GetSchrackRelation(step.SyncronMs, 4);
                    // Each Pol flag is true when that channel is off in the secondary colour.
                    step.PolR = (secondaryColorBlock.Color.R == 0);
                    step.PolG = (secondaryColorBlock.Color.G == 0);
                    step.PolB = (secondaryColorBlock.Color.B == 0);

                    if (step.ToggleColors)
                    {
                        // Per channel: lit in both colours gives 0, lit only in the primary gives
                        // the primary duration in ticks plus 2, lit only in the secondary gives
                        // the rest of the period, and lit in neither keeps the default. For
                        // 500/500 ms that is 7814 and 15629-7814 = 7815.
                        var relToggle = GetSchrackRelation(primaryColorBlock.Duration, 2);
                        var relToggleSecond = (ushort)(step.LEDPeriod - relToggle);

                        if (primaryColorBlock.Color.R > 0)
                            if (secondaryColorBlock.Color.R > 0)
                                step.RelR = 0;
                            else
                                step.RelR = relToggle;
                        else
                        if (secondaryColorBlock.Color.R > 0)
                            step.RelR = relToggleSecond;

                        if (primaryColorBlock.Color.G > 0)
                            if (secondaryColorBlock.Color.G > 0)
                                step.RelG = 0;
                            else
                                step.RelG = relToggle;
                        else
                        if (secondaryColorBlock.Color.G > 0)
                            step.RelG = relToggleSecond;

                        if (primaryColorBlock.Color.B > 0)
                            if (secondaryColorBlock.Color.B > 0)
                                step.RelB = 0;
                            else
                                step.RelB = relToggle;
                        else
                        if (secondaryColorBlock.Color.B > 0)
                            step.RelB = relToggleSecond;
                    }
                    // The larger repeat count wins and extends MinDisplayMs by that many full
                    // cycles; for 255;255;255;500;4 against 0;0;0;500;4 with display 0 this gives
                    // 4*1000 = 4000 ms.
                    if (secondaryColorBlock.Repeat > primaryColorBlock.Repeat)
                        step.Repeat = secondaryColorBlock.Repeat;
                    else
                        step.Repeat = primaryColorBlock.Repeat;

                    if (step.Repeat > 0)
                        step.MinDisplayMs +=
                            step.Repeat * (primaryColorBlock.Duration + secondaryColorBlock.Duration);
                    
                    retVal[i] = step;
                }
                catch (Exception e)
                {
                    // Non-numeric fields, colour blocks with fewer than four numbers and channel
                    // values outside 0-255 end up here as an exc= entry.
                    StepErrorBegin(errors, i);
                    errors.Append("exc=");
                    errors.Append(e.Message);
                }
            }
            parseResult = errors.ToString();
            return retVal;
        }
        
        private static ushort GetSchrackRelation(int wert, int addTick)
        {
            // Converts milliseconds to ticks at 15.625 per ms with integer division, then adds
            // addTick; 500 ms gives 62500/8 = 7812, so 7814 with addTick 2.
            return (ushort)((wert * 125 / 8) + addTick);
        }

        /// <summary>
        /// Starts the errors.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <param name="i">The i.</param>
        private static void StepErrorBegin(StringBuilder errors, int i)
        {
            // Entries are separated by "; " and steps numbered from 1, giving text such as "step 1
            // is invalid, parts.length=1; step 3 is invalid, mode=X".
            if (errors.Length > 0)
                errors.Append("; ");
            errors.Append("step ");
            errors.Append((i + 1));
            errors.Append(" is invalid, ");
        }

        /// <summary>
        /// Parses the color block.
        /// </summary>
        /// <param name="block">The digit block.</param>
        private static LEDTransition ParseColorBlock(string block)
        {
            var digits = block.Split(';').Select(p => int.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var color = System.Drawing.Color.FromArgb(digits[0], digits[1], digits[2]);
            var duration = digits[3];
            var repeat = 0;
            // The fifth number, when present, is the repeat count; any numbers after it are
            // ignored.
            if (digits.Length >= 5)
                repeat = digits[4];
            return new LEDTransition() { Color = color, Duration = duration, Repeat = repeat };
        }

        private static ushort GetRgbOverride(LEDStep step)
        {
            // A secondary block shorter than one phase takes the primary colour, so the step
            // counts as steady; this writes into the step's Transitions array.
            if (step.Transitions[1].Duration < PHASE_MS)
            {
                step.Transitions[1].Color = step.Transitions[0].Color;
            }
			int wert;
            if (step.Transitions[0].Color == step.Transitions[1].Color)
            {
                // Equal colours give only the active bit before the colour flags.
                wert = 1;
            }
            else
            {
                // The secondary phase count ends in bits 11-14 and the primary's in bits 7-10; for
                // 500/500 ms both are 500/250-1 = 1, giving ((1<<4)+1)<<7 | 1 = 2177 before colour
                // flags.
                wert = Math.Min(step.Transitions[1].Duration / PHASE_MS - 1, PHASE_MAX); 
                wert = (wert << 4) + Math.Min(step.Transitions[0].Duration / PHASE_MS - 1, PHASE_MAX);
                wert = (wert << 7) | 1; //RGB override aktiviert
            }
            int primaryIndex;
            int secondaryIndex;
            // For toggling steps the P1 flags come from the secondary transition and the P2 flags
            // from the primary.
            if (step.ToggleColors)
            {
                primaryIndex = 1;
                secondaryIndex = 0;
            }
            else
            {
                primaryIndex = 0;
                secondaryIndex = 1;
            }
            if (step.Transitions[primaryIndex].Color.R > 0)
                wert |= P1_RED;
            if (step.Transitions[primaryIndex].Color.G > 0)
                wert |= P1_GREEN;
            if (step.Transitions[primaryIndex].Color.B > 0)
                wert |= P1_BLUE;
            if (step.Transitions[secondaryIndex].Color.R > 0)
                wert |= P2_RED;
            if (step.Transitions[secondaryIndex].Color.G > 0)
                wert |= P2_GREEN;
            if (step.Transitions[secondaryIndex].Color.B > 0)
                wert |= P2_BLUE;

            return (ushort)wert;
        }

    }

    /// <summary>
    /// Carries an exchange rate, the period length in minutes and the schedule array for a price
    /// schedule change; the constructor stores them as given.
    /// </summary>
    public sealed class EntsoEPriceScheduleChangedEventArgs : EventArgs
    {
        public byte ExchangeRate { get; set; }
        public int MinutesOfPeriod { get; set; }
        public Lorralor.Assemble.Model.Communication.Schedule[] Schedules { get; set; }
        public EntsoEPriceScheduleChangedEventArgs(byte exchangeRate, int minutesOfPeriod, Lorralor.Assemble.Model.Communication.Schedule[] schedules)
        {
            this.ExchangeRate = exchangeRate;
            this.MinutesOfPeriod = minutesOfPeriod;
            this.Schedules = schedules;
        }
    }
}
