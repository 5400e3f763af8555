/*
 * Keeps TimedValue items in first-in, first-out order in a circular array that grows when it
 * fills. Enqueue writes at _WriteIdx and then calls ResizeQueue, while Dequeue and Peek read at
 * _ReadIdx. Both indices wrap to zero at the end of the array. The indices are equal both when the
 * array is full and when it is empty, so _Count tells these two cases apart. The port is used only
 * for trace output on resize.
 */
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Common
{
    public class TimedValueQueue
    {
        #region Private Fields

        private TimedValue[] _Values;
        private int _Count;
        private int _ReadIdx;
        private int _WriteIdx;
        private const int ChunkSize = 20;
        private int _ResizeLevel = ChunkSize;
        private PortBaseMfc _port;

        #endregion Private Fields

        #region Public Fields

        public bool Trace;

        #endregion Public Fields

        /// <summary>
        /// Called after every Enqueue, so the array grows the moment its last free slot is taken.
        /// </summary>
        private void ResizeQueue()
        {
            bool resize = false;
            if (_Count >= _Values.Length)
            {
                resize = true;
            }
            else if ((_Values.Length - _Count) / 10 > _ResizeLevel)
            {
                resize = true;
            }

            if (resize)
            {
                // The new length is the count plus the current step: 20, 40, ... 200, 220, and
                // from then on the step is a fifth of the length, so 220 grows to 264.
                TimedValue[] value = new TimedValue[Count + _ResizeLevel];
                int i = 0;
                // A full array has _ReadIdx equal to _WriteIdx, so it takes the two-loop path,
                // which copies from the read index to the end and then from slot zero.
                if (_ReadIdx < _WriteIdx)
                {
                    for (int idx = _ReadIdx; idx < _WriteIdx; idx++)
                    {
                        value[i] = _Values[idx];
                        _Values[idx] = null;
                        i++;
                    }
                }
                else
                {
                    for (int idx = _ReadIdx; idx < _Values.Length; idx++)
                    {
                        value[i] = _Values[idx];
                        _Values[idx] = null;
                        i++;
                    }

                    for (int idx = 0; idx < _WriteIdx; idx++)
                    {
                        value[i] = _Values[idx];
                        _Values[idx] = null;
                        i++;
                    }
                }

                // After copying, the items sit in order from slot 0, so reading restarts at 0 and
                // writing continues right after the last item.
                _Values = value;
                _ReadIdx = 0;
                _WriteIdx = _Count;
                if (_Values.Length > 209)
                {
                    _ResizeLevel = _Values.Length / 5;
                }
                else
                {
                    _ResizeLevel = ChunkSize;
                }

                if (_port.Trace)
                {
                    MsgMfc.SendTraceMessage(_port, "Resize Queue Value: " + _Values.Length + " Resizelevel: " + _ResizeLevel);
                }
            }
        }

        #region Public Constructors

        /// <summary>
        /// The port must not be null, because the first resize reads its Trace flag.
        /// </summary>
        public TimedValueQueue(PortBaseMfc port)
        {
            _Values = new TimedValue[ChunkSize];
            _port = port;
        }

        #endregion Public Constructors

        #region Public Methods

        public TimedValue Peek()
        {
            if (_Count > 0)
            {
                return _Values[_ReadIdx];
            }
            else
            {
                return null;
            }
        }

        public TimedValue Dequeue()
        {
            if (_Count > 0)
            {
                TimedValue value = _Values[_ReadIdx];
                _Values[_ReadIdx] = null;
                _ReadIdx++;

                if (_ReadIdx >= _Values.Length)
                {
                    _ReadIdx = 0;
                }

                _Count--;
                return value;
            }
            else
            {
                // Rewinding here does no harm because no slot is in use.
                _ReadIdx = 0;
                _WriteIdx = 0;
            }

            return null;
        }

        public void Enqueue(TimedValue value)
        {
            _Values[_WriteIdx] = value;
            _Count++;
            _WriteIdx++;
            if (_WriteIdx >= _Values.Length)
            {
                _WriteIdx = 0;
            }

            ResizeQueue();
        }

        public int Count
        {
            get
            {
                return _Count;
            }
        }

        /// <summary>
        /// Only the counters are reset; the old slots are overwritten by later Enqueue calls.
        /// </summary>
        public void Reset()
        {
            _Count = 0;
            _ReadIdx = 0;
            _WriteIdx = 0;
        }

        #endregion Public Methods
    }
}
