/*
 * Builds the beam-level scan geometry for one time stamp from a processing cache. Initialize first
 * maps the mode type to a BeamLevelGeomEnum kind, using the record's LinearVector flag and, for
 * 3D, its scan method. It then reads the grid size, depth range, tilt, origin and lateral radius.
 * Width, vector angles and the 3D elevation and sweep values are read only when Dimensions()
 * reports at least 2 or 3. The constructor with arguments calls Initialize at once; the
 * parameterless one leaves that to the caller. ReadZoom then overwrites depth, width and tilt or
 * origin X with zoom values, so it has to run after Initialize.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Utilities;

namespace Alsaren.DataManager.Geometry
{
    public class BeamLevelGeometry : BeamLevelGeometryBase
    {
        public BeamLevelGeometry(ProcessingCache processingCache, TimeStamp time, ModeTypeBase kind)
        {
            Initialize(processingCache, time, kind);
        }

        public BeamLevelGeometry()
        {
        }

        #region Interface

        internal bool Initialize(ProcessingCache processingCache, TimeStamp time, ModeTypeBase kind)
        {
            ModeRecord mode = processingCache.ModeRecord;

            string probeType = mode.GetRecord().GetDirectValue(RecordParams.ProbeType, string.Empty);
            // A missing probe type falls back to the empty string, so _isLinearProbe is false
            // unless the text begins with "Linear".
            _isLinearProbe = probeType.StartsWith("Linear");

            // Every branch below either sets a kind or returns false; a mode type not listed
            // returns false before the grid size or any depth value is read.
            if (kind == ModeType.Trace)
            {
                SetKind(BeamLevelGeomEnum.Trace);
            }
            else if (kind == ModeType.Tissue2D || kind == ModeType.Flow2D
                     || kind == ModeType.PwvTm)
            {
                // LinearVector defaults to false, so a record without it gets the sector variant.
                if (mode.GetDirectValue(RecordParams.LinearVector, false))
                    SetKind(BeamLevelGeomEnum.Linear);
                else
                    SetKind(BeamLevelGeomEnum.Sector);
            }
            else if (kind == ModeType.Tissue3D || kind == ModeType.Flow3D)
            {
                bool linear = mode.GetDirectValue(RecordParams.LinearVector, false);
                // The 3D kind depends on the scan method text: "SAngle" gives a tilt kind and
                // N.FREE3D a free-hand kind. "Flow3D" is accepted only together with a linear
                // vector, and every other value returns false.
                String scanMethod = mode.GetDirectValue(RecordParams.ScanMethod3D, string.Empty, true);
                if (scanMethod == "SAngle")
                    SetKind(linear ? BeamLevelGeomEnum.Linear_3DTilt : BeamLevelGeomEnum.Sector_3DTilt);
                else if (scanMethod == N.FREE3D)
                {
                    if (linear)
                    {
                        SetKind(BeamLevelGeomEnum.Linear_Free3D);
                    }
                    else
                    {
                        SetKind(BeamLevelGeomEnum.Sector_Free3D);
                    }
                }
                else if (scanMethod == "Flow3D" && linear)
                    SetKind(BeamLevelGeomEnum.Linear_Flow3D);
                else
                    return false;
            }
            else if (kind == ModeType.TissueM || kind == ModeType.FlowM)
            {
                if (mode.GetDirectValue(RecordParams.LinearVector, false))
                    SetKind(BeamLevelGeomEnum.MModeLinear);
                else
                    SetKind(BeamLevelGeomEnum.MModeSector);
            }
            else if (kind == ModeType.Doppler || kind == ModeType.DopplerAudio)
            {
                if (mode.GetDirectValue(RecordParams.LinearVector, false))
                    SetKind(BeamLevelGeomEnum.DopplerLinear);
                else
                    SetKind(BeamLevelGeomEnum.DopplerSector);
            }
            else
            {
                return false;
            }

            // The grid size is read before the early return so that Trace and Video kinds still
            // carry one.
            _gridSize = processingCache.GetGridSize(time);

            // These kinds stop here, so depth, tilt, origin and width keep whatever values they
            // held before.
            if (_kind == BeamLevelGeomEnum.Trace || _kind == BeamLevelGeomEnum.Video)
                return true;

            _tilt = mode.GetDirectValue(RecordParams.Tilt, time, 0.0, true);
            _depthStart = processingCache.GetDirectValue(RecordParams.StartDepth, time, 0.0);
            _depthEnd = processingCache.GetDirectValue(RecordParams.EndDepth, time, 0.0);
            _origo = processingCache.GetDirectValue(RecordParams.Origo2D, time, DVector3D.Zero, true);
            _rocx = processingCache.GetDirectValue(RecordParams.RocX, time, 0.0, true);

            if (Dimensions() >= 2)
            {
                _width = processingCache.GetDirectValue(RecordParams.Width2D, time, 0.0);
                _tView = mode.GetDirectValue(RecordParams.XLog_Analyze, false);
                if (_tView)
                {
                    _tViewCurvedPlane = mode.GetDirectValue(RecordParams.XLogType, string.Empty) == "Curve";
                }

                _variableVectorSpacing = mode.GetDirectValue<bool>(RecordParams.VariableVectorSpacing, time, false);
                // Per-vector angles are kept only when the array is non-empty and its length
                // matches the beam count. A mismatch is tolerated only for Flow2D when the FlowSTB
                // setting is 1, and then the beam count is resized. For example, 128 angles on a
                // 96-beam grid gives 128 beams. In every other case the flag is cleared and
                // spacing stays uniform.
                if (_variableVectorSpacing)
                {
                    double[] vectorAngles = mode.GetDirectValue(RecordParams.VectorAngles, time, new double[0],
                        true);
                    if (vectorAngles.Length > 0)
                    {
                        _vectorAngles = vectorAngles;
                        if (_vectorAngles.Length != _gridSize.Beams)
                        {
                            if (processingCache.ModeRecord.Kind() == ModeType.Flow2D
                                && ResourceManager.GetValue("Product-GeneralSpecification", "FlowSTB", 0) == 1)
                            {
                                _gridSize.Set(_gridSize.Samples, _vectorAngles.Length);
                            }
                            else
                            {
                                _variableVectorSpacing = false;
                            }
                        }
                    }
                    else
                    {
                        _variableVectorSpacing = false;
                    }
                }
            }

            if (Dimensions() >= 3)
            {
                _tiltOrigo = processingCache.GetDirectValue(RecordParams.TiltOrigo, time, 0.0, true);
                _elevationTilt = processingCache.GetDirectValue(RecordParams.ElevationTilt, time, 0.0, true);
                _elevationWidth = processingCache.GetDirectValue(RecordParams.ElevationWidth, time, 0.0, true);
                _variableImageSpacing = mode.GetDirectValue<bool>(RecordParams.VariableImageSpacing, time, false);
                _volumeShift = processingCache.GetDirectValue(RecordParams.VolmeShift, time, 0.0, true);
                _startSweepPos = processingCache.GetDirectValue(RecordParams.StartSweepPos, time, 0, true);
                // With per-image angles, a 2D grid is promoted to 3D with Z set to the angle
                // count. A 3D grid must already have that Z, or the flag is cleared.
                if (_variableImageSpacing)
                {
                    double[] imageAngles = mode.GetDirectValue(RecordParams.ImageAngles, time, new double[0], true);
                    if (imageAngles.Length > 0)
                    {
                        _imageAngles = imageAngles;
                        if (_gridSize.Dim == 2)
                            _gridSize.Set(_gridSize.X, _gridSize.Y, _imageAngles.Length);
                        else if (_imageAngles.Length != _gridSize.Z)
                        {
                            _variableImageSpacing = false;
                        }
                    }
                    else
                    {
                        _variableImageSpacing = false;
                    }
                }
                else
                {
                    // The frame count defaults to 1 and only matters when above 1. A grid with no
                    // usable Z takes the frame count as Z, while a conflicting Z is logged and
                    // left as it was.
                    int frames = processingCache.GetDirectValue(RecordParams.FramesOnEachVolume, time, 1, false);
                    if (frames > 1)
                    {
                        if (_gridSize.Dim < 3 || _gridSize.Z <= 1)
                        {
                            _gridSize.Set(_gridSize.X, _gridSize.Y, frames);
                        }
                        else if (_gridSize.Z != frames)
                        {
                            Logger.WriteLineError(string.Format("FramesOnEachVolume:{0} doesn't match with GridSize:{1}.",
                                frames, _gridSize));
                        }
                    }
                }
            }

            // When both conditions hold, the beam count, tilt and width are replaced by the
            // adjacent M-mode vector count, zero and the adjacent FOV passed through ToRadians.
            if (mode.GetParameter(RecordParams.BC_ADJUST_FOV_BY_IMAGERATIO, false)
                && _isAdjustBcBoundary)
            {
                int nBeam = mode.GetParameter(RecordParams.IMAGE_MMODE_ADJACENT_VEC, 0);
                _gridSize.Beams = nBeam;
                _tilt = 0;
                double fov = mode.GetParameter(RecordParams.IMAGE_MMODE_ADJACENT_FOV, 0.0);
                _width = fov.ToRadians();
            }

            return true;
        }

        /// <summary>
        /// Returns true when zoom is off or has been applied, and false when zoom is on for a kind
        /// other than 2D linear, 2D sector or M-mode. Sector zoom replaces the tilt, linear zoom
        /// moves origin X instead, and M-mode zoom changes only the depth range.
        /// </summary>
        internal bool ReadZoom(RenderCache renderCache)
        {
            if (renderCache.GetDirectValue(RecordParams.IsZoom, false))
            {
                if (_kind == BeamLevelGeomEnum.Linear || _kind == BeamLevelGeomEnum.Sector)
                {
                    _depthStart = renderCache.GetDirectValue(RecordParams.ZoomStartDepth, 0.0);
                    _depthEnd = renderCache.GetDirectValue(RecordParams.ZoomEndDepth, 0.0);
                    _width = renderCache.GetDirectValue(RecordParams.ZoomWidth2D, 0.0);
                    if (_kind == BeamLevelGeomEnum.Sector)
                        _tilt = renderCache.GetDirectValue(RecordParams.ZoomTilt, 0.0);
                    else
                        _origo.X = renderCache.GetDirectValue(RecordParams.ZoomOrigoX, 0.0);
                }
                else if (_kind == BeamLevelGeomEnum.MModeSector || _kind == BeamLevelGeomEnum.MModeLinear)
                {
                    _depthStart = renderCache.GetDirectValue(RecordParams.ZoomStartDepth, 0.0);
                    _depthEnd = renderCache.GetDirectValue(RecordParams.ZoomEndDepth, 0.0);
                }
                else
                    return false;
            }

            return true;
        }
        #endregion
    }
}
