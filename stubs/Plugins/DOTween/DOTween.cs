// Stand-in for the DOTween plug-in (DG.Tweening): the scripts import its namespace but use nothing from it, so it is empty.
namespace DG.Tweening { internal static class NamespacePlaceholder { } }
