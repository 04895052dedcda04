// Stand-in for Emgu CV (the .NET wrapper of OpenCV): namespaces that 003 names in `using` lines
// without calling anything in them. A namespace exists in an assembly only through a type, so
// each gets one empty internal class.
namespace Emgu.CV.Stitching { internal static class NamespaceMarker { } }
namespace Emgu.CV.XObjdetect { internal static class NamespaceMarker { } }
