namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Sample format of the frames of a mode. Stored in VRD files as a number.
    /// </summary>
    public enum SampleTypeEnum
    {
        None = 0,
        Unknown = 1,
        SampleType_Undefined = 2,
        SampleType_BMode_U8 = 3,
        SampleType_BMode_S16 = 4,
        SampleType_BMode_IQ8T8 = 5,
        SampleType_BMode_IQ4T8 = 6,
        SampleType_BMode_IQ8T2 = 7,
        SampleType_BMode_IQ4T2 = 8,
        SampleType_BMode_IQ8T16 = 9,
        SampleType_BMode_IQ16T8 = 10,
        SampleType_ColorMode_U8 = 11,
        SampleType_ColorMode_S16 = 12,
        SampleType_990_720 = 13,
        SampleType_PowerMode_F32 = 14,
        SampleType_PowerMode_IQ8T2 = 15,
        SampleType_VelocityMode_F32 = 16,
        SampleType_VelocityMode_IQ16T8 = 17,
        // The live tissue modes' raw input type: one byte a sample, sized as a B-mode U8 sample.
        AmplitudeU8 = SampleType_BMode_U8,
        // The live flow modes' raw input type: velocity and power bytes, sized as a colour U8 sample.
        ColorFlowU8 = SampleType_ColorMode_U8,
        // The live Doppler modes' raw input type: I and Q shorts, sized as a 4-byte IQ sample.
        ComplexI16Doppler = SampleType_BMode_IQ8T16,
        ForLoopDoppler = 21,
        // A trace sample: one short a component; a loaded trace keeps this type, one short a trace.
        TimeU8 = SampleType_BMode_S16,
        Envelope = 23,
        Bit16 = 24,
        // A loaded trace: one short a trace.
        TraceFromAcq = SampleType_BMode_S16,
    }
}
