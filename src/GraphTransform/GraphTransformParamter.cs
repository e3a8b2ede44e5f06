/*
 * Keeps zoom and flip settings as current/new pairs, so callers can see which values changed
 * before committing them. Init resets both halves of every pair.
 */
namespace Alsaren.DataManager.GraphTransform
{
    public class GraphTransformParamter
    {
        /// <summary>
        /// Each field is a ProcessUnitParam struct. Calls such as Init and Changed therefore act on
        /// the stored field itself.
        /// </summary>
        public ProcessUnitParam<int> RzHasValueMask;
        public ProcessUnitParam<bool> RzOn;
        public ProcessUnitParam<double> RzDepthStart;
        public ProcessUnitParam<double> RzDepthEnd;
        public ProcessUnitParam<double> RzWidth;
        public ProcessUnitParam<double> RzOrigoX;
        public ProcessUnitParam<double> RzTilt;
        public ProcessUnitParam<bool> LeftRight;
        public ProcessUnitParam<bool> UpDown;

        public bool NeedCheckZoomParams
        {
            get
            {
                // RzHasValueMask, LeftRight and UpDown are not part of this check, so changing
                // only those reports false.
                bool rzChanged =
                    RzOn.Changed() ||
                    RzDepthStart.Changed() ||
                    RzDepthEnd.Changed() ||
                    RzWidth.Changed() ||
                    RzOrigoX.Changed() ||
                    RzTilt.Changed();

                return rzChanged;
            }
        }

        public void Init()
        {
            RzHasValueMask.Init(0);
            RzOn.Init(false);
            RzDepthStart.Init(0.0);
            RzDepthEnd.Init(0.0);
            RzWidth.Init(0.0);
            RzOrigoX.Init(0.0);
            RzTilt.Init(0.0);
            LeftRight.Init(false);
            UpDown.Init(false);
        }

        public void ReadResources()
        {
            // Only New is reset. If a flip is currently true, Changed reports true for it until
            // its current value is updated.
            LeftRight.New = false;
            UpDown.New = false;
        }
    }
}
