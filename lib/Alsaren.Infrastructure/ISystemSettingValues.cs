namespace Alsaren.Infrastructure
{
    /// <summary>
    /// A host service holding the system settings as named parameter objects.
    /// </summary>
    public interface ISystemSettingValues
    {
        object GetParameter(string name);
    }
}
