/*
 * Groups tooth ids under tooth-info keys, storing each id once per key in the order it was first
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SylaNex.Trios
{
    public class ToothInfo2ToTeethCache
    {
        private Dictionary<string, List<string>> _cache = new Dictionary<string, List<string>>();

        public void AddToothInfoToothPair(string toothInfo, string toothId)
        {
            if (_cache.ContainsKey(toothInfo))
            {
                // Linear duplicate check, so adding the same pair twice leaves one entry.
                if (!_cache[toothInfo].Contains(toothId))
                {
                    _cache[toothInfo].Add(toothId);
                }
            }
            else
            {
                _cache[toothInfo] = new List<string>();
                _cache[toothInfo].Add(toothId);
            }
        }

        public IList<string> GetToothInfos()
        {
            // Copies the keys, so the caller can change the list without touching the cache.
            return new List<string>(_cache.Keys);
        }

        public IList<string> GetTeethForToothInfo(string toothInfo)
        {
            if (_cache.ContainsKey(toothInfo))
            {
                // Returns the stored list itself; changes made by the caller alter the cache.
                return _cache[toothInfo];
            }

            // An unknown key gives a new empty list, never null.
            return new List<string>();
        }

        public int ToothInfoCount { get { return _cache.Count; } }

        public bool IsEmpty { get { return _cache.Count == 0; } }
    }
}
