namespace Cinema_Guard.ViewModels;

/// <summary>What the PC does once the queue has finished, in the order of the queue's "When finished" list.</summary>
public enum QueueFinishedAction
{
    Nothing,
    Sleep,
    Hibernate,
    Restart,
    ShutDown,
}
