namespace Alsaren.DataManager.Records
{
    // Dec = Reason, P = Post Processing, C = Cine thread, R = Render thread

    public enum FrameProcessState
    {
        None,
        FrameSetupReady, //  P->C, element is up and running from post
        FirstFrameReady, //  P->C, just one frame
        FrameForPostProcessReady, // P->C, rgf is ready
        FirstImageRendered, // R->C
        Normal, // P->C, multiple frames to fill live queue 
    }
}
