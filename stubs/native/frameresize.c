/* Stand-in for PerfusionParameterImagingLib.dll: FrameResize, a nearest-neighbour resize of one
 * plane of 8-bit samples (X samples per beam, Y beams). */
typedef struct { int x, y, z, dim; } IVector3D;   /* Alsaren.DataManager.Data.IVector3D */

int FrameResize(const unsigned char *src, IVector3D srcSize, unsigned char *dst, IVector3D dstSize)
{
    if (!src || !dst || srcSize.x <= 0 || srcSize.y <= 0 || dstSize.x <= 0 || dstSize.y <= 0) return 0;
    for (int b = 0; b < dstSize.y; b++)
    {
        const unsigned char *line = src + (long)(b * srcSize.y / dstSize.y) * srcSize.x;
        for (int s = 0; s < dstSize.x; s++)
        {
            dst[(long)b * dstSize.x + s] = line[s * srcSize.x / dstSize.x];
        }
    }
    return 1;
}
