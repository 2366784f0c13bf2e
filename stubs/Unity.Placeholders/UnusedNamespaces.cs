// Stand-in for Unity engine modules whose namespaces the scripts import but use nothing from, so they are empty.
namespace Unity.Jobs { internal static class NamespacePlaceholder { } }
namespace UnityEngine.AI { internal static class NamespacePlaceholder { } }
namespace UnityEngine.Assertions { internal static class NamespacePlaceholder { } }
namespace UnityEngine.Networking { internal static class NamespacePlaceholder { } }
namespace UnityEngine.SceneManagement { internal static class NamespacePlaceholder { } }
namespace UnityEngine.Scripting { internal static class NamespacePlaceholder { } }
namespace UnityEngine.Scripting.APIUpdating { internal static class NamespacePlaceholder { } }
namespace UnityEngine.Serialization { internal static class NamespacePlaceholder { } }
namespace UnityEngine.UIElements { internal static class NamespacePlaceholder { } }
