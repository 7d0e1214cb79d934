/*
 * Keeps the most recent integer values in a fixed-size ring and returns their rounded mean. Push
 * and Get share one mutex, so callers on different threads never see a half-updated index or
 * length. Either call throws TimeoutException if the mutex isn't obtained within one second.
 */
namespace Checkbox20_Device
{
    /// <summary>
    /// Average buffer
    /// </summary>
    internal class AverageBuffer
    {
        private readonly int[] buffer;

        private const int MutexTimeout = 1000;

        private readonly Mutex mutex = new();

        /// <summary>
        /// Slot the next Push overwrites; it wraps to 0 so that, once the ring is full, the oldest
        /// value is replaced.
        /// </summary>
        private int index;

        /// <summary>
        /// Count of filled slots, capped at the buffer size.
        /// </summary>
        private int length;

        public bool HasValue => length > 0;

        /// <summary>
        /// Initialize average buffer
        /// </summary>
        /// <param name="size">buffer size</param>
        public AverageBuffer(int size)
        {
            buffer = new int[size];
        }

        /// <summary>
        /// Add value to buffer
        /// </summary>
        /// <param name="value"></param>
        /// <exception cref="TimeoutException"></exception>
        public void Push(int value)
        {
            if (mutex.WaitOne(MutexTimeout))
            {
                try
                {
                    buffer[index++] = value;

                    if (index >= buffer.Length)
                    {
                        index = 0;
                    }

                    if (length < buffer.Length)
                    {
                        length++;
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                throw new TimeoutException("Average-Buffer-Mutex has timed out!");
            }
        }

        /// <summary>
        /// Read average value
        /// </summary>
        /// <exception cref="TimeoutException"></exception>
        public int Get()
        {
            if (mutex.WaitOne(MutexTimeout))
            {
                try
                {
                    // An empty buffer returns 0; HasValue tells this apart from a real average of
                    // 0.
                    if (length == 0)
                    {
                        return 0;
                    }

                    int sum = 0;

                    // Slots 0 to length-1 are exactly the filled ones, because the ring fills from
                    // 0 before it wraps. With size 3, pushes of 1, 2 and 4 give round(7/3) = 2; a
                    // push of 5 then overwrites slot 0, giving round(11/3) = 4. Math.Round on
                    // decimal rounds halves to even, so 2.5 gives 2.
                    for (int i = 0; i < length; i++)
                    {
                        sum += buffer[i];
                    }

                    return (int)Math.Round(((decimal)sum) / length);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }

            throw new TimeoutException("Average-Buffer-Mutex has timed out!");
        }
    }
}
