using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Alsaren.Enums;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Display layouts read from Layout.xml in the Config folder beside the library: for each
    /// layout section, visual area and display mode, a rectangle in fractions of the viewport.
    /// </summary>
    internal class LayoutConfiguration
    {
        private const string ConfigFolder = "Config";
        private const string LayoutFile = "Layout.xml";

        private static readonly Lazy<LayoutConfiguration> _instance =
            new Lazy<LayoutConfiguration>(() => new LayoutConfiguration(GetConfigFullName(LayoutFile)));

        private readonly Dictionary<(LayoutSections, VisualAreaTypeEnum, DisplayModeEnum), double[]> _rects =
            new Dictionary<(LayoutSections, VisualAreaTypeEnum, DisplayModeEnum), double[]>();

        public static LayoutConfiguration Instance => _instance.Value;

        /// <summary>
        /// Full path of a configuration file shipped in the Config folder beside the library.
        /// </summary>
        public static string GetConfigFullName(string fileName)
        {
            return Path.Combine(AppContext.BaseDirectory, ConfigFolder, fileName);
        }

        /// <summary>
        /// Reads Layouts/Section[@name]/Area[@type, @mode, @rect]; rect is "x,y,width,height" in
        /// fractions of the viewport, and an area without mode is the layout without a
        /// time-motion view (mode -1).
        /// </summary>
        public LayoutConfiguration(string fileName)
        {
            var doc = new XmlDocument();
            using (var stream = ResourceStream.Read(fileName))
            {
                doc.Load(stream);
            }

            foreach (XmlElement section in doc.SelectNodes("./Layouts/Section"))
            {
                var sectionKey = Enum.Parse<LayoutSections>(section.GetAttribute("name"));
                foreach (XmlElement area in section.SelectNodes("./Area"))
                {
                    var areaKey = Enum.Parse<VisualAreaTypeEnum>(area.GetAttribute("type"));
                    var mode = area.HasAttribute("mode")
                        ? Enum.Parse<DisplayModeEnum>(area.GetAttribute("mode"))
                        : (DisplayModeEnum)(-1);
                    var parts = area.GetAttribute("rect").Split(',');
                    if (parts.Length != 4)
                    {
                        throw new FormatException(string.Format("{0}: rect of area {1} in section {2} needs 4 values.", fileName, areaKey, sectionKey));
                    }
                    var rect = new double[4];
                    for (int i = 0; i < 4; i++)
                    {
                        rect[i] = double.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture);
                    }
                    _rects[(sectionKey, areaKey, mode)] = rect;
                }
            }
        }

        /// <summary>
        /// The area's rectangle in fractions of the viewport, or an empty rectangle when the layout
        /// has none for this section, area and mode.
        /// </summary>
        public DRect GetRect(LayoutSections section, VisualAreaTypeEnum area, DisplayModeEnum mode)
        {
            if (_rects.TryGetValue((section, area, mode), out var r))
            {
                return new DRect(r[0], r[1], r[2], r[3]);
            }
            return new DRect(0d, 0d, 0d, 0d);
        }
    }
}
