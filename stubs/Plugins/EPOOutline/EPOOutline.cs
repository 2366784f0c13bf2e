// Stand-in for the Easy Performant Outline plug-in (EPOOutline): the scripts import its namespace but use nothing from it, so it is empty.
namespace EPOOutline { internal static class NamespacePlaceholder { } }
