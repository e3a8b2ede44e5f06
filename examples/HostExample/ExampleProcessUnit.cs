using Alsaren.DataManager.ImageBuffer;

namespace HostExample
{
    /// <summary>
    /// The processing unit of the example's chain: takes its mode's frame for the time of a render
    /// pass (or the frame handed in) and passes it on; counts the frames it passed.
    /// </summary>
    public class ExampleProcessUnit : ExampleUnitBase
    {
        private int _passed;

        public ExampleProcessUnit() : base(nameof(ExampleProcessUnit))
        {
        }

        public int Passed => _passed;

        public override Frame Update(double dataManagerTime)
        {
            return Update(base.Update(dataManagerTime));
        }

        public override Frame Update(Frame frame)
        {
            if (frame != null)
            {
                System.Threading.Interlocked.Increment(ref _passed);
            }
            return frame;
        }
    }
}
