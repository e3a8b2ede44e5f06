/*
 * Keeps a named, ordered list of ModeType entries behind a private lock, so adds, clears and
 * membership checks from several threads are serialized. Membership uses ModeTypeBase equality,
 * which matches on name and value and ignores description.
 */
using System.Linq;
using System.Text;
using Alsaren.Infrastructure.Collections;
using Alsaren.Collections;

namespace Alsaren.DataManager.Modes
{
    public sealed class ModeTypeCollection
    {
        private readonly object _syncRoot = new object();
        private readonly VList<ModeType> _modeTypes;

        public string Name { get; private set; }
        public IReadableList<ModeType> ModeTypes { get { return _modeTypes; } }

        public ModeTypeCollection(string name)
        {
            Name = name;
            _modeTypes = new VList<ModeType>();
        }

        public void Reset()
        {
            lock (_syncRoot)
            {
                _modeTypes.Clear();
            }
        }

        public void AddMode(ModeType mode)
        {
            lock (_syncRoot)
            {
                _modeTypes.Add(mode);
            }
        }

        public bool ContainsAny(ModeTypeBase[] modes)
        {
            lock (_syncRoot)
            {
                // Each Contains call takes the same lock again, which works because C# locks are
                // re-entrant on the owning thread; an empty array yields false.
                return modes.Any(Contains);
            }
        }

        public bool Contains(ModeTypeBase mode)
        {
            lock (_syncRoot)
            {
                return _modeTypes.Any(x => x == mode);
            }
        }

        public bool IsTrace()
        {
            lock (_syncRoot)
            {
                // True only for a list of exactly one entry equal to Trace; CardicSoundTrace has
                // the Trace value but another name, so it does not count.
                return _modeTypes.Count == 1 && _modeTypes[0] == ModeType.Trace;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            lock (_syncRoot)
            {
                foreach (ModeType mode in _modeTypes)
                {
                    sb.Append(mode.Name).Append("+");
                }
            }
            // Drops the trailing separator, e.g. Record then ModeRecord gives "Record+ModeRecord";
            // an empty list gives an empty string.
            return sb.Length == 0 ? string.Empty : sb.ToString(0, sb.Length - 1);
        }
    }
}
