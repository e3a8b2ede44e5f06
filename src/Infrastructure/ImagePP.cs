using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Image-processing presets of the current probe, read from the settings: a value of
    /// section S is looked up in "ImagePP-{probe}-S" for the probe's native id, type and family
    /// (the first that has it wins), then in "ImagePP-S". Handle identifies the presets to the
    /// native scan converter.
    /// </summary>
    public abstract class ImagePP : IDisposable
    {
        private const string SectionPrefix = "ImagePP-";

        private GCHandle _handle;
        private string[] _probeKeys = new string[0];

        protected ImagePP()
        {
            _handle = GCHandle.Alloc(this, GCHandleType.Weak);
        }

        /// <summary>
        /// Opaque handle of these presets; zero once disposed.
        /// </summary>
        public IntPtr Handle => _handle.IsAllocated ? GCHandle.ToIntPtr(_handle) : IntPtr.Zero;

        /// <summary>
        /// Selects the probe whose presets are read; empty names select the general presets only.
        /// </summary>
        public virtual void Initial(string familyName, string typeInfo, string nativeId)
        {
            _probeKeys = new[] { nativeId, typeInfo, familyName }.Where(k => !string.IsNullOrEmpty(k)).ToArray();
        }

        public double GetValue(string section, string paramName, double def)
        {
            var value = Read(section, paramName);
            return value != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
                ? result
                : def;
        }

        public double GetValue(string section, string sectionSuffix, string paramName, double def)
        {
            return GetValue(section + sectionSuffix, paramName, def);
        }

        public string GetValue(string section, string sectionSuffix, string paramName, string def)
        {
            return Read(section + sectionSuffix, paramName) ?? def;
        }

        /// <summary>
        /// Fills output with the comma-separated numbers of the value, or with def when there is
        /// none; returns whether the value was found. A value that is not a list of numbers throws.
        /// </summary>
        public bool GetParameter(string section, string paramName, IList<double> def, IList<double> output)
        {
            var value = Read(section, paramName);
            if (value == null)
            {
                if (def != null)
                {
                    foreach (var d in def)
                    {
                        output.Add(d);
                    }
                }
                return false;
            }

            foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                output.Add(double.Parse(part, NumberStyles.Float, CultureInfo.InvariantCulture));
            }
            return true;
        }

        public void Dispose()
        {
            if (_handle.IsAllocated)
            {
                _handle.Free();
            }
        }

        private string Read(string section, string paramName)
        {
            foreach (var key in _probeKeys)
            {
                var value = ResourceManager.GetValue<string>(SectionPrefix + key + "-" + section, paramName, null);
                if (value != null)
                {
                    return value;
                }
            }
            return ResourceManager.GetValue<string>(SectionPrefix + section, paramName, null);
        }
    }
}
