using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NetSQL.Utils
{
    /// <summary>
    /// Locks a region of a table file for one writer at a time, until disposed. On Linux
    /// FileStream.Lock keeps other processes out but not a second handle of this process, so the
    /// region is also held in a set of this process, keyed by the file's full path and the
    /// region. Without synchronized access nothing is locked.
    /// </summary>
    public class MyLockfile : IDisposable
    {
        static HashSet<string> s_HeldRegions = new HashSet<string>();

        FileStream m_Fs;
        long m_Position;
        long m_Length;
        bool m_SynchronizedAccess;
        string m_Region;
        bool m_Locked;

        public MyLockfile(FileStream fs, ulong position, ulong length, bool synchronizedAccess)
        {
            m_Fs = fs;
            m_Position = (long)position;
            m_Length = (long)length;
            m_SynchronizedAccess = synchronizedAccess;
        }

        /// <summary>
        /// Takes the region within the time given. Returns false, holding nothing, when the time
        /// runs out.
        /// </summary>
        public bool Lock(int millisecondsTimeout)
        {
            if (!m_SynchronizedAccess)
            {
                return true;
            }

            m_Region = Path.GetFullPath(m_Fs.Name) + ":" + m_Position + ":" + m_Length;
            Stopwatch watch = Stopwatch.StartNew();
            lock (s_HeldRegions)
            {
                while (!s_HeldRegions.Add(m_Region))
                {
                    long left = millisecondsTimeout - watch.ElapsedMilliseconds;
                    if (left <= 0)
                    {
                        return false;
                    }
                    Monitor.Wait(s_HeldRegions, (int)left);
                }
            }

            while (true)
            {
                try
                {
                    m_Fs.Lock(m_Position, m_Length);
                    m_Locked = true;
                    return true;
                }
                catch (IOException)
                {
                    // Another process holds the region.
                    if (watch.ElapsedMilliseconds >= millisecondsTimeout)
                    {
                        Release();
                        return false;
                    }
                    Thread.Sleep(1);
                }
            }
        }

        public void Dispose()
        {
            if (m_Locked)
            {
                m_Locked = false;
                m_Fs.Unlock(m_Position, m_Length);
                Release();
            }
        }

        void Release()
        {
            lock (s_HeldRegions)
            {
                s_HeldRegions.Remove(m_Region);
                Monitor.PulseAll(s_HeldRegions);
            }
        }
    }
}
