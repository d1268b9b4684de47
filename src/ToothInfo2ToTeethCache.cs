/*
 * Groups tooth ids under a tooth-info string. Each key keeps its distinct ids in the order they
 * were first added.
 */
using System;
using System.Collections.Generic;

namespace SylaNex.Trios
{
    public class ToothInfo2ToTeethCache
    {
        #region Methods

        /// <summary>
        /// Duplicates are skipped: adding ("A","11") twice and then ("A","12") leaves ["11","12"].
        /// </summary>
        public void AddToothInfoToothPair(string toothInfo, string toothId)
        {
            if (_cache.ContainsKey(toothInfo))
            {
                if (!_cache[toothInfo].Contains(toothId))
                {
                    _cache[toothInfo].Add(toothId);
                }
            }
            else
            {
                _cache[toothInfo] = new List<string> { toothId };
            }
        }

        /// <summary>
        /// Returns a copy of the keys, so later adds do not change a list already handed out.
        /// </summary>
        public IList<string> GetToothInfos()
        {
            return new List<string>(_cache.Keys);
        }

        /// <summary>
        /// For a known key it returns the stored list itself, so a caller that changes it changes
        /// the cache. An unknown key gets a fresh empty list.
        /// </summary>
        public IList<string> GetTeethForToothInfo(string toothInfo)
        {
            if (_cache.ContainsKey(toothInfo))
            {
                return _cache[toothInfo];
            }
            return new List<string>();
        }
        #endregion

        #region Properties

        public int ToothInfoCount => _cache.Count;

        public bool IsEmpty => _cache.Count == 0;

        #endregion

        #region Fields

        Dictionary<string, List<string>> _cache = new Dictionary<string, List<string>>();
        #endregion
    }
}
