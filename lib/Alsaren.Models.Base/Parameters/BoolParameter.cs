namespace Alsaren.Models.Base.Parameters
{
    /// <summary>
    /// A switch among the system settings.
    /// </summary>
    public class BoolParameter
    {
        public bool Value { get; set; }
    }
}
