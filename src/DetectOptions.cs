/*
 * Three detection thresholds, laid out sequentially for the native detection call.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack=4)]
struct DetectOptions
{
    public double binary_th;
    public double S_th;
    public double aspect_th;
}
