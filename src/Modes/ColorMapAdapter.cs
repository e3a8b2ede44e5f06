/*
 * Renames color maps stored in records older than version 5000 to their current names. A static
 * constructor builds one lookup from old name to new name, first from the pair table and then from
 * numbered name ranges. ConvertColormap consults that lookup, and Upgrade rewrites the plain color
 * map parameter and, for mode records, the fusion color maps in the render record, the mode record
 * and the acquisition parameters.
 */
using System.Collections.Generic;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Modes
{
    class ColorMapAdapter
    {
        /// <summary>
        /// Each line holds a current name followed by the old name it replaces; the static
        /// constructor uses the second token of each pair as the key.
        /// </summary>
        static readonly string compatibleMaps = @"BSmooth0 BGRAY0
BSmooth1 BGRAY1
BSmooth2 BGRAY2
BSmooth3 BGRAY47AbdRenal
BSmooth4 BGRAY46Abd
BSmooth5 BGRAY45SmPrt
BSmooth6 BGRAY44MSK
BSmooth7 BGRAY9
BSmooth8 BGRAY10
BSmooth9 BGRAY3
BContrast0 BGRAY4
BContrast1 BGRAY42OB3D
BContrast2 BGRAY43OB
BContrast3 BGRAY32OB
BContrast4 BGRAY31OB
BContrast5 BGRAY5
BContrast6 BGRAY6
BContrast7 BGRAY7
BContrast8 BGRAY8
BContrast9 BGRAY41Adult
BpColor0 BCOLOR0
BpColor1 BCOLOR1
BpColor2 BCOLOR2
BpColor3 BCOLOR3
BpColor4 BCOLOR5
BpColor5 BCOLOR11yellow
BpColor6 BCOLOR13yellow
BpColor7 BCOLOR9yellowE
BpColor8 BCOLOR8yellowB
BpColor9 BCOLOR10yellowS
BcColor0 BContrastCOLOR0
BcColor1 BContrastCOLOR1
BcColor2 BContrastCOLOR2
BcColor3 BContrastCOLOR3
BcColor4 BContrastCOLOR4
BCool0 BCOOL0
DGray0 DGRAY0
DGray1 DGRAY1
DGray2 DGRAY2
DGray3 DGRAY3
DGray4 DGRAY4
DGray5 DGRAY5
DColor0 DCOLOR0
DColor1 DCOLOR1
DColor2 DCOLOR2
DColor3 DCOLOR3
DColor4 DCOLOR4
DColor5 DCOLOR5
DCool0 DCOOL0
DCool1 DCOOL1
DCool2 DCOOL2
DCool3 DCOOL3";

        /// <summary>
        /// Keyed by old color map name and valued by new name; it is filled once by the static
        /// constructor and only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, string> _oldMaps = new Dictionary<string, string>();
        private static bool _debugOldColorMap = false;

        static ColorMapAdapter()
        {
            // Change specific color map names after add or delete maps
            var maps = compatibleMaps.Split(new string[] { "\r\n", "\n", " " }, System.StringSplitOptions.RemoveEmptyEntries);
            // Spaces and line breaks are both separators, so the table becomes one flat token list
            // in which tokens 2i and 2i+1 form pair i; a trailing unpaired token would be dropped
            // by the integer division.
            for (int i = 0; i < maps.Length / 2; ++i)
            {
                _oldMaps[maps[2 * i + 1]] = maps[2 * i];
            }

            // CFI0 to CFI15 become CFPure0 to CFPure15, Cardiac0 to Cardiac6 continue as CFPure16
            // to CFPure22, and Cardiac7 to Cardiac13 become CFVariance0 to CFVariance6, so
            // Cardiac9 maps to CFVariance2; indexer assignment lets a repeated key keep the last
            // value.
            for (int i = 0; i <= 15; ++i)
            {
                string oldName = string.Format("CFI{0}", i);
                string newName = string.Format("CFPure{0}", i);
                _oldMaps[oldName] = newName;
            }

            for (int i = 0; i <= 6; ++i)
            {
                string oldName = string.Format("Cardiac{0}", i);
                string newName = string.Format("CFPure{0}", i + 16);
                _oldMaps[oldName] = newName;
            }

            for (int i = 7; i <= 13; ++i)
            {
                string oldName = string.Format("Cardiac{0}", i);
                string newName = string.Format("CFVariance{0}", i - 7);
                _oldMaps[oldName] = newName;
            }
        }

        /// <summary>
        /// Returns the new name for a known old name and the input unchanged otherwise; a null
        /// argument makes the dictionary lookup throw, which is why Upgrade only passes non-empty
        /// strings.
        /// </summary>
        internal static string ConvertColormap(string paramValue)
        {
            string result;
            if (_oldMaps.TryGetValue(paramValue, out result))
            {
                return result;
            }

            return paramValue;
        }

        public static void Upgrade(Record record, DataModelBase model)
        {
            // Version less than 5000
            if (record != null && record.Version < 5000)
            {
                string oldColormapString = null;
                string newColormapString = null;
                var recordParams = new[] { RecordParams.ColorMap };
                foreach (var para in recordParams)
                {
                    // The plain color map is read as a string with an empty default and written
                    // back only when the lookup actually renamed it.
                    oldColormapString = model.GetParameter(para, "");
                    if (!string.IsNullOrEmpty(oldColormapString))
                    {
                        newColormapString = ConvertColormap(oldColormapString);
                        if (oldColormapString != newColormapString)
                        {
                            model.SetParameter(para, newColormapString, TimeStamp.LastTime);
                            Logger.WriteLineInfoIf(_debugOldColorMap, "ColorMap {0}: {1} to {2}", para, oldColormapString, newColormapString);
                        }
                    }
                }

                var modelRecord = model as ModeRecord;
                if (modelRecord != null)
                {
                    var renderRecord = modelRecord.RenderRecord;
                    var recordParams1 = new[]
                    {
                        RecordParams.FusionColorMap1,
                        RecordParams.FusionColorMap2,
                        RecordParams.FusionColorMap3,
                        RecordParams.FusionColorMapColor1,
                        RecordParams.FusionColorMapColor2
                    };
                    foreach (var para in recordParams1)
                    {
                        // A fusion acquisition parameter with no value is skipped, so its render
                        // counterpart is upgraded only through parameters that are set.
                        var value = model.GetParameter<object>(para, TimeStamp.LastTime, ParamCategoryEnum.Acq);
                        if (value == null)
                        {
                            continue;
                        }

                        // Both color parameters map to FusionColorMapColor and all three plain
                        // ones to FusionColorMap, so one render value may be read and converted
                        // once per matching parameter.
                        var paraRender = (para == RecordParams.FusionColorMapColor1 || para == RecordParams.FusionColorMapColor2) 
                            ? RecordParams.FusionColorMapColor : RecordParams.FusionColorMap;
                        oldColormapString = renderRecord.GetParameter(paraRender, "");
                        if (!string.IsNullOrEmpty(oldColormapString))
                        {
                            newColormapString = ConvertColormap(oldColormapString);
                            // The render record is always rewritten, even with an unchanged name;
                            // the mode record copy is updated only if it already held a non-empty
                            // value.
                            renderRecord.SetParameter(paraRender, newColormapString, TimeStamp.LastTime);
                            Logger.WriteLineInfoIf(_debugOldColorMap, "ColorMap {0}: {1} to {2}", paraRender, oldColormapString, newColormapString);
                        
                            oldColormapString = modelRecord.GetParameter(paraRender, "");
                            if (!string.IsNullOrEmpty(oldColormapString))
                            {
                                modelRecord.SetParameter(paraRender, newColormapString, TimeStamp.LastTime);
                            }

                            // The acquisition parameter receives the converted render value, not a
                            // conversion of its own earlier value.
                            model.SetParameter(ParamCategoryEnum.Acq, para, newColormapString, TimeStamp.LastTime);
                            Logger.WriteLineInfoIf(_debugOldColorMap, "ColorMap {0}: {1} to {2}", para, value, newColormapString);
                        }
                    }
                }
            }
        }
    }
}
