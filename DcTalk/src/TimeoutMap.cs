/*
 * Keeps values keyed by K that expire 20 minutes after the last Put, successful Get or UpdateTime.
 * Each instance starts its own background thread that sweeps expired keys every 10 minutes, and
 * Get also treats an expired but unswept key as missing. Both dictionaries always hold the same
 * keys and are guarded by one lock on map.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using log4net;

namespace DcTalk
{
    internal class TimeoutMap<K,V>
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(TimeoutMap<K,V>));

        private readonly Dictionary<K, V> map = new Dictionary<K, V>();

        private readonly Dictionary<K, DateTime> key2Time = new Dictionary<K, DateTime>();

        internal TimeoutMap()
        {
            // Background, so the sweeper never keeps the process alive.
            new Thread(CheckTimeoutLoop) { Name = "TimeoutMap CheckWorker", IsBackground = true }.Start();
        }

        internal V Get(K key)
        {
            lock (map)
            {
                if (!map.ContainsKey(key))
                {
                    return default(V);
                }
                // An expired entry returns default without refreshing its time, so the next sweep
                // still removes it.
                if (!CheckTimeout(key2Time[key]))
                {
                    return default(V);
                }
                V ret = map[key];
                key2Time[key] = DateTime.Now;
                return ret;
            }
        }

        internal void Put(K key, V value)
        {
            lock (map)
            {
                map[key] = value;
                key2Time[key] = DateTime.Now;
            }
        }

        internal void UpdateTime(K key)
        {
            lock (map)
            {
                if (!map.ContainsKey(key))
                {
                    return;
                }
                key2Time[key] = DateTime.Now;
            }
        }

        private bool CheckTimeout(DateTime time)
        {
            return CheckTimeout(time, DateTime.Now);
        }

        private bool CheckTimeout(DateTime time, DateTime timeCheck)
        {
            // Fresh while the check time is at most 20 minutes after the last touch; at exactly 20
            // minutes the entry still counts.
            return timeCheck <= time.AddMinutes(20);
        }

        private void CheckTimeoutLoop()
        {
            while (true)
            {
                try
                {
                    // Sweeps run 10 minutes apart, so an idle entry lives between 20 and 30
                    // minutes.
                    Thread.Sleep(10 * 60 * 1000);
                    DateTime timeCheck = DateTime.Now;
                    List<K> removed = new List<K>();
                    lock (map)
                    {
                        foreach (K key in map.Keys)
                        {
                            if (!CheckTimeout(key2Time[key], timeCheck))
                            {
                                // Keys are gathered first because removing from a Dictionary while
                                // enumerating its Keys throws.
                                removed.Add(key);
                            }
                        }
                        foreach (K key in removed)
                        {
                            map.Remove(key);
                            key2Time.Remove(key);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("CheckTimeout failed", e);
                }
            }
        }
    }
}
