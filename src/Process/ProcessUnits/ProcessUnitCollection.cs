/*
 * Wraps an ordered organization of process units and passes commands, parameters and transactions
 * to each unit, in forward or reverse order. Lists of the units that follow a given unit are
 * cached per start unit, and Add, Delete and DeleteAllProcessUnits empty that cache. SetParameter
 * and GetParameter merge the results from each unit into one result. UpdateSubUnit gives
 * non-visualizer modules, grouped by mode kind, to visualizer modules that accept them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.Process.ProcessUnits
{
    public class ProcessUnitCollection
    {
        /// <summary>
        /// Filled by GetProcessUnitsAfter; the cached sequences depend on unit order, so any change
        /// made through Add or Delete must clear it.
        /// </summary>
        private readonly Dictionary<IProcessUnit, IReadableList<ProcessUnitItem>> _unitsSequenceCache;
        private readonly ProcessUnitOrganization _processUnits;

        public ProcessUnitCollection()
        {
            _unitsSequenceCache = new Dictionary<IProcessUnit, IReadableList<ProcessUnitItem>>();
            _processUnits = new ProcessUnitOrganization();
        }

        internal void AdjustUnitPriority()
        {
            _processUnits.AdjustUnitPriority();
        }

        internal IEnumerable<ProcessUnitItem> GetProcessUnitList()
        {
            return _processUnits.GetProcessUnitList();
        }

        /// <summary>
        /// Reverses a copy, so the organization's own order is left untouched.
        /// </summary>
        internal IEnumerable<ProcessUnitItem> GetReverseProcessUnitList()
        {
            List<ProcessUnitItem> list = new List<ProcessUnitItem>(GetProcessUnitList());
            list.Reverse();
            return list;
        }

        internal void Add(ProcessUnitItem entry, ModeRecord modeRecord)
        {
            _processUnits.Add(entry, modeRecord);
            _unitsSequenceCache.Clear();
        }

        internal void Add(ProcessUnitItem entry, RenderRecord renderRecord)
        {
            _processUnits.Add(entry, renderRecord);
            _unitsSequenceCache.Clear();
        }

        /// <summary>
        /// Unlike Delete, this neither releases the unit nor clears the sequence cache.
        /// </summary>
        internal void Remove(ProcessUnitItem entry)
        {
            _processUnits.Remove(entry);
        }

        internal bool IsUnitsFirst(ProcessUnitItem entry)
        {
            return _processUnits.IsUnitsFirst(entry);
        }

        internal bool IsUnitsLast(ProcessUnitItem entry)
        {
            return _processUnits.IsUnitsLast(entry);
        }

        /// <summary>
        /// Only a unit that was actually removed clears the cache, and it is also released unless
        /// it is a visualizer; a failed removal just logs a warning.
        /// </summary>
        internal void Delete(ProcessUnitItem entry)
        {
            if (_processUnits.Remove(entry))
            {
                if (!entry.Visulizer)
                {
                    entry.Release();
                }

                _unitsSequenceCache.Clear();
            }
            else
            {
                Logger.WriteLineWarning("Failed to remove entry {0}", entry);
            }
        }

        /// <summary>
        /// The first call for a start unit asks the organization and stores the list. Later calls
        /// return that same list object until the cache is cleared.
        /// </summary>
        internal IReadableList<ProcessUnitItem> GetProcessUnitsAfter(IProcessUnit start)
        {
            IReadableList<ProcessUnitItem> list;
            if (!_unitsSequenceCache.TryGetValue(start, out list))
            {
                list = _processUnits.GetProcessUnits(start);
                _unitsSequenceCache.Add(start, list);
            }

            return list;
        }

        internal void DeleteAllProcessUnits()
        {
            _processUnits.Clear();
            _unitsSequenceCache.Clear();
        }

        /// <summary>
        /// With firstToLast false, the walk runs by index from Count-1 down to 0, so the last unit
        /// is updated first.
        /// </summary>
        internal void SetScannerCtrl(UpdateIdEnum callback, bool firstToLast = true)
        {
            if (firstToLast)
            {
                foreach (ProcessUnitItem entry in _processUnits)
                {
                    entry.SetScannerCtrl(callback);
                }
            }
            else
            {
                for (int i = _processUnits.Count - 1; i >= 0; i--)
                {
                    ProcessUnitItem entry = _processUnits[i];
                    entry.SetScannerCtrl(callback);
                }
            }
        }

        /// <summary>
        /// Uses the same ordering rule as SetScannerCtrl and sends the same value to every unit.
        /// </summary>
        internal void SetConnectionParameter(ProcessorCmdEnum paramId, object val, bool firstToLast = true, bool alsoSaved = false)
        {
            if (firstToLast)
            {
                foreach (ProcessUnitItem entry in _processUnits)
                {
                    entry.SetConnectionParameter(paramId, val);
                }
            }
            else
            {
                for (int i = _processUnits.Count - 1; i >= 0; i--)
                {
                    ProcessUnitItem entry = _processUnits[i];
                    entry.SetConnectionParameter(paramId, val);
                }
            }
        }

        /// <summary>
        /// Every unit is offered the parameter, and any failing result is first turned into
        /// InvalidParam, which then sticks in comRes. MallocErr, ChangeDefaultOK, ValueAjusted and
        /// OutOfRange are ORed into execResult and count as handled. Other results, such as
        /// NotHandled, leave comRes unchanged, so if no unit handles the parameter the result is
        /// PreCondErr.
        /// </summary>
        internal ProcessMgr.ParamResult SetParameter(DataModelBase dmObject, RecordParams paramName, object param)
        {
            var execResult = ProcessMgr.ParamResult.OK;
            // An empty collection returns PreCondErr without asking any unit.
            if (_processUnits.Count == 0)
                return ProcessMgr.ParamResult.PreCondErr;

            var comRes = ProcessMgr.ParamResult.PreCondErr;
            foreach (var entry in _processUnits)
            {
                var res = entry.SetParameter(dmObject, paramName, param);
                if (!ProcessMgr.ResultCheck.SUCCEEDED(res))
                    res = ProcessMgr.ParamResult.InvalidParam;

                switch (res)
                {
                    case ProcessMgr.ParamResult.MallocErr:
                    case ProcessMgr.ParamResult.ChangeDefaultOK:
                    case ProcessMgr.ParamResult.ValueAjusted:
                    case ProcessMgr.ParamResult.OutOfRange:
                        execResult |= res;
                        if (comRes == ProcessMgr.ParamResult.PreCondErr || comRes == ProcessMgr.ParamResult.NotHandled)
                            comRes = ProcessMgr.ParamResult.OK;
                        break;
                    case ProcessMgr.ParamResult.OK:
                        if (comRes == ProcessMgr.ParamResult.PreCondErr || comRes == ProcessMgr.ParamResult.NotHandled)
                            comRes = ProcessMgr.ParamResult.OK;
                        break;
                    case ProcessMgr.ParamResult.InvalidParam:
                        comRes = ProcessMgr.ParamResult.InvalidParam;
                        break;
                    default:
                        break;
                }
            }

            // Unless a unit reported InvalidParam, the collected flags are ORed in. For example,
            // one unit returning OK and another returning ValueAjusted gives OK | ValueAjusted.
            if (comRes != ProcessMgr.ParamResult.InvalidParam)
                comRes |= execResult;
            return comRes;
        }

        internal void SetRunMode(RunModeEnum runMode)
        {
            foreach (var entry in _processUnits)
            {
                entry.SetRunMode(runMode);
            }
        }

        /// <summary>
        /// Stops at the first unit in the chosen direction that reports the value. If none does, it
        /// returns false and val holds whatever the last unit wrote, or null for an empty
        /// collection.
        /// </summary>
        internal bool GetConnectionParameter(ProcessorCmdEnum paramId, out object val, bool firstToLast = true)
        {
            val = null;
            if (firstToLast)
            {
                foreach (ProcessUnitItem entry in _processUnits)
                {
                    bool ret = entry.GetConnectionParameter(paramId, out val);
                    if (ret)
                        return true;
                }
            }
            else
            {
                for (int i = _processUnits.Count - 1; i >= 0; i--)
                {
                    ProcessUnitItem entry = _processUnits[i];
                    bool ret = entry.GetConnectionParameter(paramId, out val);
                    if (ret)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The first unit whose result, after remapping failures to InvalidParam, is OK,
        /// InvalidParam, MallocErr or ChangeDefaultOK ends the search, and that result and param
        /// are returned. If every unit gives another result, PreCondErr is returned and param holds
        /// the last unit's output.
        /// </summary>
        internal ProcessMgr.ParamResult GetParameter(DataModelBase dmObject, RecordParams paramName, out object param)
        {
            param = null;
            if (_processUnits.Count == 0)
            {
                return ProcessMgr.ParamResult.PreCondErr;
            }
            var comRes = ProcessMgr.ParamResult.PreCondErr;
            foreach (var entry in _processUnits)
            {
                var res = entry.GetParameter(dmObject, paramName, out param);
                if (!ProcessMgr.ResultCheck.SUCCEEDED(res))
                    res = ProcessMgr.ParamResult.InvalidParam;

                switch (res)
                {
                    case ProcessMgr.ParamResult.OK:
                    case ProcessMgr.ParamResult.InvalidParam:
                    case ProcessMgr.ParamResult.MallocErr:
                    case ProcessMgr.ParamResult.ChangeDefaultOK:
                        return res;
                    default:
                        continue;
                }
            }
            return comRes;
        }

        /// <summary>
        /// Calls each unit in forward order; this collection itself does not check that
        /// StartTransaction comes before DoTransaction.
        /// </summary>
        internal void StartTransaction()
        {
            foreach (ProcessUnitItem entry in _processUnits)
            {
                entry.StartTransaction();
            }
        }

        internal void DoTransaction()
        {
            foreach (ProcessUnitItem entry in _processUnits)
            {
                entry.DoTransaction();
            }
        }

        internal int Size()
        {
            return _processUnits.Count;
        }

        /// <summary>
        /// Units are walked in list order, so a visualizer sees only the non-visualizer modules
        /// before it, and every visualizer gets the same dictionary object, which keeps growing.
        /// Example: for A (B mode), V1, C (B mode), V2, V1 first sees a B list holding A, and V2
        /// sees A and C. Because the dictionary is shared, V1's copy later also holds C.
        /// </summary>
        internal void UpdateSubUnit()
        {
            // Snapshot of the current order so the walk works on a fixed list.
            var entrys = _processUnits.GetProcessUnitList().ToList();
            Dictionary<ModeType, IList<IProcessUnit>> entryDict = new Dictionary<ModeType, IList<IProcessUnit>>(4);
            foreach (var entry in entrys)
            {
                if (!entry.Visulizer)
                {
                    IList<IProcessUnit> list;
                    if (!entryDict.TryGetValue(entry.ModeRecord.Kind(), out list))
                    {
                        list = new List<IProcessUnit>(4);
                        entryDict[entry.ModeRecord.Kind()] = list;
                    }
                    list.Add(entry.ProcessModule);
                }
                else
                {
                    ISubProcessUnit subProcessUnit = entry.ProcessModule as ISubProcessUnit;
                    if (subProcessUnit != null)
                    {
                        subProcessUnit.SetSubProcessUnits(entryDict);
                    }
                }
            }
        }
    }
}
