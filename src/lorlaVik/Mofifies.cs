// cmdDimKCTim.cs imports lorlaVik.Mofifies but uses nothing from it; a namespace is visible to
// another assembly only through a type in it, so this marker is all it holds.
namespace lorlaVik.Mofifies { internal static class NamespaceMarker { } }
