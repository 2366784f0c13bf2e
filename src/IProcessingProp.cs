/// <summary>
/// Contract for a prop with indexed slots and a command queue: slot queries take an int index, and
/// the queue reports its length and a ProductionCommand by index.
/// </summary>
public interface IProcessingProp
{
	int slotCount { get; }

	int maxQueueLength { get; }

	string GetName();

	bool SlotFull(int slot);

	string SlotName(int slot);

	float SlotProgress(int slot);

	int QueueLength();

	ProductionCommand QueuedCommand(int index);

	void EnqueueCommand(UIProcessingPropWindowContents processingWindow);
}
