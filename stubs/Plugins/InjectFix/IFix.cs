// Stand-in for Tencent InjectFix (IFix): the scripts import its namespace but use nothing from it, so it is empty.
namespace IFix { internal static class NamespacePlaceholder { } }
