/// <summary>
/// Queued on-screen message; ToastManager reads every field and treats a timeout of -1 as never
/// expiring.
/// </summary>
public class Toast
{
    public string text;
    public float displaySeconds;
    public float timeout;
    public ToastStinger stinger;
    public float priority;
    public string requiredFlowGate;

    public Toast(OctSaveInitializer initializer)
    {
    }

    public Toast()
    {    
    }
}
