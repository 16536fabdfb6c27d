/*
 * Keeps a rolling sum of the last BufferLength pushed values, reduced into 0 to Modulo minus 1,
 * and signals when a full window sums to a multiple of Modulo.
 */
namespace MiddleLayerSubsystems.Crypt
{
    public class TriggeringFunction
    {
        private int[] _buffer;
        private int _sum;
        private uint _index;
        private bool _isOut;

        private int _bufferLength = 8196;
        private int _modulo = 4098;

        public TriggeringFunction()
        {
            _Init();
        }

        public int BufferLength
        {
            get { return _bufferLength; }
            set
            {
                _bufferLength = value;
                _Init();
            }
        }

        public int Modulo
        {
            get { return _modulo; }
            set
            {
                _modulo = value;
                _Refresh();
            }
        }

        public int CurrentSum
        {
            get { return _sum; }
        }

        /// <summary>
        /// A restart leaves old buffer values in place, but _isOut stops them being subtracted
        /// until each slot is overwritten.
        /// </summary>
        private void _Refresh()
        {
            _sum = 0;
            _index = 0;
            _isOut = true;
        }

        private void _Init()
        {
            _buffer = new int[_bufferLength];
            _Refresh();
        }

        /// <summary>
        /// Once the buffer is full, each push subtracts the value it overwrites. Example with
        /// BufferLength 3 and Modulo 5: pushing 2, 1, 2 gives sums 2, 3, 5; the third push wraps
        /// the index, 5 reduces to 0, and the call returns true and restarts.
        /// </summary>
        public bool Push(int data)
        {
            if (!_isOut)
            {
                _sum -= _buffer[_index];
            }
            _sum += data;
            _buffer[_index] = data;
            _index++;
            if (_index == _bufferLength)
            {
                _index = 0;
                _isOut = false;
            }
            while (_sum < 0)
                _sum += _modulo;
            while (_sum >= _modulo)
                _sum -= _modulo;
            var result = (!_isOut && _sum == 0);
            if (result)
                _Refresh();
            return result;
        }
    }
}
