/*
 * Process-wide cache of process units grouped by mode record and then by unit id. The mode-record
 * overload of GenerateProcessModule adds to it on a miss. Release frees and drops all units of one
 * mode, and Remove detaches a single unit without freeing it.
 */
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Modes;

namespace Alsaren.DataManager.Processing
{
    class ProcessUnitsPool
    {
        public static readonly ProcessUnitsPool Instance = new ProcessUnitsPool();

        private readonly Dictionary<ModeRecord, Dictionary<string, IProcessUnit>> _processUnits;
        
        private ProcessUnitsPool()
        {
            _processUnits = new Dictionary<ModeRecord, Dictionary<string, IProcessUnit>>();
        }

        public void Add(ModeRecord mode, string name, IProcessUnit unit)
        {
            Dictionary<string, IProcessUnit> dict;
            if (!_processUnits.TryGetValue(mode, out dict))
            {
                dict = new Dictionary<string, IProcessUnit>();
                _processUnits.Add(mode, dict);
            }

            // Dictionary.Add throws ArgumentException if this mode already holds a unit under this
            // name.
            dict.Add(name, unit);
        }

        public IProcessUnit Get(ModeRecord mode, string name)
        {
            IProcessUnit result = null;
            Dictionary<string, IProcessUnit> dict;
            if(_processUnits.TryGetValue(mode, out dict))
            {
                dict.TryGetValue(name, out result);
            }

            return result;
        }

        public void Release(ModeRecord mode)
        {
            Dictionary<string, IProcessUnit> dict;
            if (_processUnits.TryGetValue(mode, out dict))
            {
                foreach (var unit in dict.Values)
                {
                    // Each unit is released before the mode's entry is dropped, so later lookups
                    // for that mode return null.
                    unit.Release();
                }

                _processUnits.Remove(mode);
            }
        }

        public void Remove(IProcessUnit unit)
        {
            foreach (var dict in _processUnits.Values)
            {
                // Units are matched by reference. A miss yields a default pair with a null Key,
                // and the search moves on to the next mode; the first match is removed without
                // calling Release.
                var pair = dict.FirstOrDefault(x => x.Value == unit);
                if (pair.Key != null)
                {
                    dict.Remove(pair.Key);
                    break;
                }
            }
        }
    }
}
