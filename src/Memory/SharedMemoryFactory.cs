namespace Alsaren.DataManager.Memory
{
    /// <summary>
    /// The process-wide heaps: Shared for live records, VRD for loaded and stored records.
    /// </summary>
    public static class SharedMemoryFactory
    {
        public static ISharedMemory Shared { get; } = new AlsarenHeap("Shared");

        public static ISharedMemory VRD { get; } = new AlsarenHeap("VRD");

        public static IAlsarenHeap CreateHeap(string name)
        {
            return new AlsarenHeap(name);
        }
    }
}
