/// <summary>
/// Called with a UI scene, as when it closes.
/// </summary>
public delegate void SceneDelegate(UIScene scene);
