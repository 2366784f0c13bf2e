// Stand-in for the SimpleJSON library (SimpleJSON): the scripts import its namespace but use nothing from it, so it is empty.
namespace SimpleJSON { internal static class NamespacePlaceholder { } }
