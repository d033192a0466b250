/*
 * Fixed-capacity ring buffer that keeps the most recent items and silently overwrites the oldest
 * once full. A single lock guards every read and write of the indices and count. Enumeration
 * copies the items oldest-first while holding the lock, then yields from that copy after releasing
 * it, so later Adds or Clears never alter an enumeration already started.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JaldeZo.Core.Collections;

public sealed class CircularBuffer<T> : IReadOnlyCollection<T>
{
    private readonly T[] _buffer;
    private int _start;
    private int _end;
    private int _count;
    private readonly object _syncLock = new();

    public int Capacity => _buffer.Length;

    public int Count
    {
        get
        {
            lock (_syncLock)
            {
                return _count;
            }
        }
    }

    public CircularBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _buffer = new T[capacity];
    }

    public void Add(T item)
    {
        lock (_syncLock)
        {
            _buffer[_end] = item;
            _end = (_end + 1) % _buffer.Length;

            if (_count < _buffer.Length)
            {
                _count++;
            }
            else
            {
                // Full buffer: advance the oldest index past the slot just overwritten; e.g.
                // capacity 3 holding a,b,c with _start 0, adding d writes slot 0 and moves _start
                // to 1, giving b,c,d.
                _start = (_start + 1) % _buffer.Length;
            }
        }
    }

    public void Clear()
    {
        lock (_syncLock)
        {
            Array.Clear(_buffer, 0, _buffer.Length);
            _start = 0;
            _end = 0;
            _count = 0;
        }
    }
    
    public IEnumerator<T> GetEnumerator()
    {
        T[] snapshot;
        lock (_syncLock)
        {
            snapshot = new T[_count];
            for (var i = 0; i < _count; i++)
            {
                snapshot[i] = _buffer[(_start + i) % _buffer.Length];
            }
        }

        for (var i = 0; i < snapshot.Length; i++)
        {
            yield return snapshot[i];
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
