/*
 * Describes one node of a processing chain by its name and numeric option codes, and builds the
 * node's processing module through a creator. Nodes compare equal by name and ordered options
 * regardless of subclass, and the hash uses the same fields. One GenerateProcessModule overload
 * builds a fresh module on each call, while the other reuses modules cached per mode record and
 * unit id in ProcessUnitsPool. ProcessUnitNode adds a subchain of child nodes.
 */
using System;
using System.Globalization;
using Alsaren.Collections;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Times;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;

namespace Alsaren.DataManager.Processing
{
    public abstract class ProcessUnitNodeBase
    {
        private readonly VList<ProcessUnitOptions> _options;

        protected string Description { get; private set; }
        protected IProcessUnitCreator ModuleCreator { get; private set; }
        public string Name { get; private set; }

        protected ProcessUnitNodeBase(string name, string options, IProcessUnitCreator moduleCreator)
        {
            // Name must not be null because equality and hashing read it; a null creator is
            // allowed but means no new module can be created.
            if (name == null) throw new ArgumentNullException("name");

            Name = name;
            _options = new VList<ProcessUnitOptions>();
            ModuleCreator = moduleCreator;

            if (!string.IsNullOrEmpty(options))
            {
                // Options are slash-separated integers parsed with the invariant culture, so "3/7"
                // yields codes 3 and 7 in that order; empty segments are skipped and a non-numeric
                // segment throws FormatException.
                var items = options.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in items)
                {
                    var option = (ProcessUnitOptions)int.Parse(item, NumberStyles.Integer, CultureInfo.InvariantCulture);
                    _options.Add(option);
                }

                Description = string.Format("{0} {1}", name, options);
            }
            else
            {
                Description = name;
            }
        }

        public IProcessUnit GenerateProcessModule(IRecord record)
        {
            if (ModuleCreator != null)
            {
                try
                {
                    // Creation taking 500 ms or more is logged as an error with the elapsed time,
                    // but the module is still returned.
                    var clock = new CpuClock();
                    var module = ModuleCreator.CreateModule(Name, record);
                    if (clock.TotalMilliSeconds >= 500)
                    {
                        Logger.WriteLineError("CreateModule({0}), {1:F3} ms", Name, clock.TotalMilliSeconds);
                    }

                    return module;
                }
                catch (Exception e)
                {
                    // Creator exceptions are logged and swallowed, so the caller gets null.
                    Logger.WriteLineError("Failed to create process module:{0}, error:{1}.", Name, e);
                }
            }

            return null;
        }

        public IProcessUnit GenerateProcessModule(ModeRecord modeRecord, string unitId)
        {
            // The pool is consulted first, and the creator runs only on a miss. Only a non-null
            // result is cached, so a failed creation is tried again on the next call.
            var unit = ProcessUnitsPool.Instance.Get(modeRecord, unitId);
            if (unit == null && ModuleCreator != null)
            {
                try
                {
                    unit = ModuleCreator.CreateModule(Name, modeRecord.Record);
                    if (unit != null)
                    {
                        ProcessUnitsPool.Instance.Add(modeRecord, unitId, unit);
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteLineError("Failed to create process module:{0}, error:{1}.", Name, e);
                }
            }

            return unit;
        }

        public override string ToString()
        {
            return Description;
        }

        public override bool Equals(object other)
        {
            // Any ProcessUnitNodeBase subclass is accepted, so a ProcessUnitNode and a
            // RenderUnitNode with the same name and options compare equal.
            if (other == null || !(other is ProcessUnitNodeBase))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            var pm = (ProcessUnitNodeBase)other;
            // Options must match in count and then element by element, so 3/7 and 7/3 differ.
            bool result = Name == pm.Name && _options.Count == pm._options.Count;
            if (result)
            {
                for (int i = 0; i < _options.Count; i++)
                {
                    if (_options[i] != pm._options[i])
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }

        public override int GetHashCode()
        {
            // This mixes in the hash of each option, in order.
            unchecked
            {
                int hash = Name.GetHashCode();
                for (int i = 0; i < _options.Count; i++)
                {
                    // Options 3 then 7 give (h*31+h3)*31+h7; unchecked lets the products wrap
                    // instead of throwing on overflow.
                    hash = hash * 31 + _options[i].GetHashCode();
                }

                return hash;
            }
        }

        public static bool operator ==(ProcessUnitNodeBase node1, ProcessUnitNodeBase node2)
        {
            // Casting to object avoids recursing into this operator: two nulls are equal, and a
            // null left side differs from any node.
            if ((object)node1 == null) return (object)node2 == null;

            return node1.Equals(node2);
        }

        public static bool operator !=(ProcessUnitNodeBase node1, ProcessUnitNodeBase node2)
        {
            return !(node1 == node2);
        }

        public IReadableList<ProcessUnitOptions> Options
        {
            get
            {
                return _options;
            }
        }
    }

    public sealed class ProcessUnitNode : ProcessUnitNodeBase
    {
        /// <summary>
        /// Shared node with an empty name and options and no creator, so the record overload of
        /// GenerateProcessModule returns null for it.
        /// </summary>
        public static readonly ProcessUnitNode Empty = new ProcessUnitNode(string.Empty, string.Empty, null, null);

        public ProcessUnitNode(string name, string options, IProcessUnitCreator moduleCreator, IReadableList<ProcessUnitNode> subNodes)
            : base(name, options, moduleCreator)
        {
            // A null subchain becomes an empty list, so Subchain is never null.
            Subchain = subNodes ?? new NotificationList<ProcessUnitNode>();
        }

        public IReadableList<ProcessUnitNode> Subchain { get; private set; }

        public bool IsFrameProcessingCandicate()
        {
            return Options.Contains(ProcessUnitOptions.IsFrameProcessingCandicate);
        }

        public static string OptionsToString(IReadableList<ProcessUnitOptions> options)
        {
            if (options == null || options.Count == 0)
            {
                return string.Empty;
            }

            var temp = new System.Text.StringBuilder();
            foreach (var op in options)
            {
                // Each code is written as its integer followed by a space, so codes 3 and 7 give
                // "3 7 " with a trailing space.
                temp.AppendFormat("{0} ", (int)op);
            }

            return temp.ToString();
        }
    }

    public sealed class RenderUnitNode : ProcessUnitNodeBase
    {
        public RenderUnitNode(string name, string options, IProcessUnitCreator moduleCreator)
            : base(name, options, moduleCreator)
        {
        }
    }
}
