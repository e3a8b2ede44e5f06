using Alsaren.DataManager.ImageBuffer;

namespace HostExample
{
    /// <summary>
    /// The processing unit of the example's chain: takes its mode's frame for the time of a render
    /// pass (or the frame handed in) and passes it on.
    /// </summary>
    public class ExampleProcessUnit : ExampleUnitBase
    {
        public ExampleProcessUnit() : base(nameof(ExampleProcessUnit))
        {
        }

        public override Frame Update(Frame frame)
        {
            return frame;
        }
    }
}
