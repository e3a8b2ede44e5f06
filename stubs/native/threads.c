/* Stand-in for the per-thread set-up of the image-processing libraries UipLab.dll and
 * ImageProcessAlgWrapLib.dll (OpenCL/OpenCV worker threads): the stand-in renderer needs none. */
void PIA_PreRunUMatTaskForCurThread(void)
{
}

void PIA_OpenCvThreads(int num)
{
}
