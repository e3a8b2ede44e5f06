/*
 * Keeps the scan geometry for one render cache at one time stamp. Depth range, width, origo, angle
 * and movement come from the first reference mode's processing output. Scan-transform origo,
 * maximum values and the two flip flags come from the render cache itself. Neither constructor
 * reads anything: callers or subclass constructors must run Initialize, and optionally ReadZoom,
 * to fill the fields. Subclasses override both methods and write the protected internal fields
 * directly. The read-only properties simply expose those fields.
 */
namespace Alsaren.DataManager.CoordinatesTransformation
{
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Processing;
    using Alsaren.DataManager.Render;

    public abstract class PhysicalCoordinate
    {
        #region Attributes

        protected RenderCache RenderCache;

        protected internal double _depthStart;
        protected internal double _depthEnd;
        protected internal double _width;
        protected internal bool _leftRight;
        protected internal bool _upDown;
        /// <summary>
        /// Horizontal middle of the scan area, worked out in Initialize from the true origo, the
        /// maximum X and the left-right flip.
        /// </summary>
        protected internal double _center;
        protected internal double _angle;
        protected internal double _beamPosition;
        protected internal double[] _imageAngles;
        protected internal IVector3D _gridSize;
        protected internal DVector3D _origo;
        /// <summary>
        /// Together with _maxValues this is read from the render cache and used only to derive
        /// _center in this class.
        /// </summary>
        protected internal DVector3D _trueOrigo;
        protected internal DVector3D _maxValues;
        #endregion Attributes

        #region Properties

        public double DepthStart
        {
            get
            {
                return _depthStart;
            }
        }

        public double DepthEnd
        {
            get
            {
                return _depthEnd;
            }
        }

        public double Width
        {
            get
            {
                return _width;
            }
        }

        public bool LeftRight
        {
            get
            {
                return _leftRight;
            }
        }

        public bool UpDown
        {
            get
            {
                return _upDown;
            }
        }

        public double Center
        {
            get
            {
                return _center;
            }
        }

        public double Angle
        {
            get
            {
                return _angle;
            }
        }

        public double BeamPosition
        {
            get
            {
                return _beamPosition;
            }
        }

        public double[] ImageAngles => _imageAngles;

        public IVector3D GridSize
        {
            get
            {
                return _gridSize;
            }
        }

        public DVector3D Origo
        {
            get
            {
                return _origo;
            }
        }

        public DVector3D TrueOrigo
        {
            get
            {
                return _trueOrigo;
            }
        }

        public DVector3D MaxValues
        {
            get
            {
                return _maxValues;
            }
        }

        public bool IsZoom
        {
            get
            {
                // Read live from the cache on every call, not stored. It is false while no cache
                // is set.
                return this.RenderCache!=null && this.RenderCache.GetDirectValue<bool>(RecordParams.Zoom, false);
            }
        }

        #endregion Properties

        #region Constructor

        public PhysicalCoordinate()
        {
        }

        /// <summary>
        /// The time stamp is ignored here; only the cache is kept for a later Initialize.
        /// </summary>
        internal PhysicalCoordinate(RenderCache renderCache, TimeStamp timeStamp)
        {
            this.RenderCache = renderCache;
        }

        #endregion Constructor

        #region Public Methods

        public virtual bool Initialize(RenderCache renderCache, TimeStamp timeStamp)
        {
            // An error time is replaced by the last time, so the lookups read the most recent
            // values.
            if (timeStamp == TimeStamp.ErrorTime)
            {
                timeStamp = TimeStamp.LastTime;
            }

            // A null argument keeps the cache already stored, which allows re-initializing without
            // passing it again.
            if (renderCache != null)
            {
                this.RenderCache = renderCache;
            }

            if (this.RenderCache != null)
            {
                // Without a cache or processing output no field changes, yet the method still
                // returns true.
                ProcessingCache processingOutput = this.RenderCache.GetRenderRecord().GetReferenceModes()[0].ProcessingOutput;
                if (processingOutput != null)
                {
                    this._depthEnd = processingOutput.GetDirectValue<double>(RecordParams.EndDepth, timeStamp, 0.0);
                    this._depthStart = processingOutput.GetDirectValue<double>(RecordParams.StartDepth, timeStamp, 0.0);
                    this._width = processingOutput.GetDirectValue<double>(RecordParams.Width2D, timeStamp, 0.0);
                    this._origo = processingOutput.GetDirectValue<DVector3D>(RecordParams.Origo2D, timeStamp, DVector3D.Zero);
                    this._angle = processingOutput.GetDirectValue<double>(RecordParams.Angle, timeStamp, 0.0);
                    this._trueOrigo = this.RenderCache.GetParameter<DVector3D>(RecordParams.ScanTransformOrigo, timeStamp);
                    // Movement is read without the time stamp, unlike the values around it.
                    this._beamPosition = processingOutput.GetParameter<double>(RecordParams.Movement);
                    this._maxValues = this.RenderCache.GetParameter<DVector3D>(RecordParams.ScanCoordMaxValues, timeStamp);
                    this._leftRight = this.RenderCache.GetParameter<bool>(RecordParams.LR_Flip, timeStamp);
                    this._upDown = this.RenderCache.GetParameter<bool>(RecordParams.UD_Flip, timeStamp);
                    double originX = this._trueOrigo.X;
                    double sx = this._maxValues.X;
                    double originY = this._trueOrigo.Y;
                    double sy = this._maxValues.Y;
                    // A flip moves the origin back by the full extent before taking the midpoint.
                    // Example: true origo X 10 and max X 40 give center 30; with the left-right
                    // flip, 10 − 40 + 20 = −10.
                    if (this._leftRight)
                    {
                        originX -= sx;
                    }

                    if (this._upDown)
                    {
                        originY -= sy;
                    }
                    this._center = originX + sx / 2;
                }
            }

            return true;
        }

        /// <summary>
        /// The mode type and mode record here come from RawInput, while Initialize reads
        /// ProcessingOutput.
        /// </summary>
        public virtual bool ReadZoom()
        {
            if (RenderCache != null)
            {
            if (RenderCache.GetDirectValue<bool>(RecordParams.Zoom, false))
                {
                    ProcessingCache rawInput = RenderCache.GetRenderRecord().GetReferenceModes()[0].RawInput;

                    if (rawInput != null)
                    {
                        var modeType = rawInput.ModeType;
                        var modeRecord = rawInput.ModeRecord;

                        // M modes have no X axis, so only the depth range is replaced.
                        if ((modeType == Modes.ModeType.TissueM) || (modeType == Modes.ModeType.FlowM))    // Zoom M function has no X axis.
                        {
                            _depthStart = RenderCache.GetDirectValue<double>(RecordParams.ZoomDepthStart, 0);
                            _depthEnd = RenderCache.GetDirectValue<double>(RecordParams.ZoomDepthEnd, 0);
                        }
                        else
                        {
                            _depthStart = RenderCache.GetDirectValue<double>(RecordParams.ZoomDepthStart, 0);
                            _depthEnd = RenderCache.GetDirectValue<double>(RecordParams.ZoomDepthEnd, 0);
                            _width = RenderCache.GetDirectValue<double>(RecordParams.ZoomWidth, 0);

                            // Origo X and angle take their zoom values only for spatial compound;
                            // otherwise they keep the Initialize values.
                            bool isSpatialCompound = modeRecord.GetDirectValue<bool>(RecordParams.SpatialCompound, false, false);

                            if (isSpatialCompound)
                            {
                                _origo.X = RenderCache.GetDirectValue<double>(RecordParams.ZoomOrigoX, 0);
                                _angle = RenderCache.GetDirectValue<double>(RecordParams.ZoomOrigoAngle, 0);
                            }
                        }
                    }
                }
            }
            // Always returns true, whether or not zoom values were applied.
            return true;
        }

        #endregion Public Methods
    }
}
