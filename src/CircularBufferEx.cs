/*
 * Holds a fixed-size ring of elements that one side writes in and another takes out in arrival
 * order, with every change to head and count made under one lock. Enqueue appends after the newest
 * element and rejects a batch larger than the free space before writing any of it. All the Dequeue
 * overloads go through Take, which copies the oldest elements out through a callback and then
 * advances the head. The unmanaged overload first takes into a managed array, then pins that array
 * and copies its bytes out.
 */
using System;
using System.Runtime.InteropServices;

namespace FENLERIO
{
    /// <summary>
    /// 线程安全的定长环形FIFO缓冲区：采集线程写入，调用者读取。
    /// </summary>
    internal class CircularBufferEx<T>
    {
        private readonly object _lock = new object();
        private readonly T[] _buffer;
        // 最早元素的位置
        private int _head;
        /// <summary>
        /// Number of held elements; the newest one sits at (_head + _count - 1) modulo capacity.
        /// </summary>
        private int _count;

        /// <summary>
        /// With capacity 0, any non-empty Enqueue throws as full, and every Take returns 0 without
        /// reaching the modulo by zero.
        /// </summary>
        public CircularBufferEx() : this(0)
        {
        }

        public CircularBufferEx(int capacity)
        {
            _buffer = new T[capacity];
        }

        /// <summary>
        /// 当前保存的元素个数
        /// </summary>
        public int NumOfElement
        {
            get { lock (_lock) { return _count; } }
        }

        /// <summary>
        /// 缓冲区容量
        /// </summary>
        public int BufferSize
        {
            get { return _buffer.Length; }
        }

        /// <summary>
        /// 剩余空间：容量减去已保存的元素个数
        /// </summary>
        public int CurrentCapacity
        {
            get { lock (_lock) { return _buffer.Length - _count; } }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _head = 0;
                _count = 0;
            }
        }

        public void Enqueue(T[] data)
        {
            Enqueue(data, data.Length);
        }

        public void Enqueue(T[] data, int count)
        {
            lock (_lock)
            {
                if (count > _buffer.Length - _count)
                {
                    throw new InvalidOperationException("CircularBufferEx is full.");
                }
                for (int i = 0; i < count; i++)
                {
                    // Example: with capacity 8, head 6 and count 1, a batch of 3 lands in slots 7,
                    // 0 and 1.
                    _buffer[(_head + _count + i) % _buffer.Length] = data[i];
                }
                _count += count;
            }
        }

        public int Dequeue(ref T[] buf, int count)
        {
            T[] target = buf;
            return Take(count, (i, value) => target[i] = value);
        }

        /// <summary>
        /// Fills buf row by row.
        /// </summary>
        public int Dequeue(ref T[,] buf, int count)
        {
            T[,] target = buf;
            int columns = target.GetLength(1);
            // Elements fill the array row by row: with 2 columns, element 5 goes to [2, 1].
            return Take(count, (i, value) => target[i / columns, i % columns] = value);
        }

        /// <summary>
        /// Copies into unmanaged memory, starting offset elements after buf.
        /// </summary>
        public unsafe int Dequeue(IntPtr buf, int offset, int count)
        {
            T[] values = new T[count];
            count = Dequeue(ref values, count);
            int size = Marshal.SizeOf(typeof(T));
            GCHandle handle = GCHandle.Alloc(values, GCHandleType.Pinned);
            try
            {
                // Writes count elements of Marshal.SizeOf(T) bytes each, starting offset elements
                // past buf, so the caller must provide that much room.
                Buffer.MemoryCopy((void*)handle.AddrOfPinnedObject(), (byte*)buf + offset * size,
                    (long)count * size, (long)count * size);
            }
            finally
            {
                handle.Free();
            }
            return count;
        }

        /// <summary>
        /// Takes the oldest count elements, at most what is held, and returns how many were taken.
        /// </summary>
        private int Take(int count, Action<int, T> put)
        {
            lock (_lock)
            {
                count = Math.Min(count, _count);
                for (int i = 0; i < count; i++)
                {
                    put(i, _buffer[(_head + i) % _buffer.Length]);
                }
                if (count > 0)
                {
                    // Example: with capacity 8 and head 6, taking 3 moves the head to 1.
                    _head = (_head + count) % _buffer.Length;
                    _count -= count;
                }
                return count;
            }
        }
    }
}
