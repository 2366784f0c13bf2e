// Stand-in for the Shapes plug-in's samples (ShapesDemo): the scripts import its namespace but use nothing from it, so it is empty.
namespace ShapesDemo { internal static class NamespacePlaceholder { } }
