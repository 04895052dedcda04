using System.Runtime.InteropServices;
using Xunit;

namespace CyveTro.Tests
{
    /// <summary>
    /// A test that needs OpenCV's native library, which OpenCvSharp ships for x86-64 only: skipped
    /// when the process is not x86-64 (e.g. on Arm).
    /// </summary>
    public sealed class X64FactAttribute : FactAttribute
    {
        public X64FactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                Skip = "OpenCV's native library (OpenCvSharp runtime) exists only for x86-64";
        }
    }
}
