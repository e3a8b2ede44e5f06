namespace Alsaren.DataManager.Base
{
    // order of values is important
    public enum ParameterAccessStatus
    {
        Error, // just sames as false value
        Ok,    // value are changed and success
        NoChange, // no change are needed
        WrongType,
        ReadOnly, 
        IllegalUse,
        NotFound
    }
}
