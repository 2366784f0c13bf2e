// Stand-in for the A* Pathfinding Project plug-in (Pathfinding): the scripts import its namespace but use nothing from it, so it is empty.
namespace Pathfinding { internal static class NamespacePlaceholder { } }
