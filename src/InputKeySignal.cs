/// <summary>
/// Four key signals in order: Press (0), Release (1), Hold (2), HoldDelay (3).
/// </summary>
public enum InputKeySignal
{
	Press,
	Release,
	Hold,
	HoldDelay
}
