// Stand-in for the Pixelplacement Surge plug-in (Pixelplacement): the scripts import its namespace but use nothing from it, so it is empty.
namespace Pixelplacement { internal static class NamespacePlaceholder { } }
