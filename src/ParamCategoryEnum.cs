namespace Alsaren.DataManager
{
    /// <summary>
    /// Parameter categories. The values are written into VRD files, so they must never change.
    /// BuiltIn is 0, the model's own category; Internal, Default, ParamCategoryUltraset (the
    /// category of the parameters that the acquisition sends) and Ratio (the display values that
    /// the coordinate descriptors read from a render cache) name that same category.
    /// </summary>
    public enum ParamCategoryEnum
    {
        BuiltIn = 0,
        Internal = BuiltIn,
        Default = BuiltIn,
        None = 1,
        Input = 2,
        Output = 3,
        System = 4,
        Acq = 5,
        RawData = 6,
        BaseOn = 7,
        ST = 8,
        Transient = 9,
        CardiacInput = 10,
        Use = 11,
        Ratio = BuiltIn,
        Doppler = 13,
        Control = 14,
        Analytics = 15,
        Intermittently = 16,
        OtherRealtime = 17,
        ProcessUnit = 18,
        Mode = 19,
        ParamCategoryUltraset = BuiltIn,
        Urm = 21,
        ProCtrl = 22,
        Options = 23,
        Property = 24,
    }
}
