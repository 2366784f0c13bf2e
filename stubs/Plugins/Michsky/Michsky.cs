// Stand-in for the Michsky UI plug-ins (Atom, Modern UI Pack): the scripts import their namespaces but use nothing from them, so they are empty.
namespace Michsky.UI.Atom { internal static class NamespacePlaceholder { } }
namespace Michsky.UI.ModernUIPack { internal static class NamespacePlaceholder { } }
