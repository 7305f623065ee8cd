using System.Drawing;

namespace DNAParse;

/// <summary>
/// A vendor's gather queue: the gathers now running, each described by its Gather_History row,
/// oldest first. It holds at most the size it was made with; a push beyond that is refused.
/// </summary>
public class SOLLETROFactory
{
    private readonly object gate = new object();
    private readonly Queue<SOLLETROQueueItem> descriptions = new Queue<SOLLETROQueueItem>();
    private readonly int maxQueue;

    public SOLLETROFactory(int maxQueue)
    {
        this.maxQueue = maxQueue;
    }

    /// <summary>
    /// A queue with room for one gather, holding the vendor's five service actions in
    /// SOLLETROQueueing's order: the M press, the DNA press, the Bitmap move, the delete and the email.
    /// </summary>
    internal SOLLETROFactory(RefAction<string, string, string, bool> pressM, RefAction<string, string, string, bool> pressDna,
        RefAction<Bitmap, int, int, bool> moveTo, RefAction<string, string, string, bool> pressDelete,
        RefAction<string, string, string, bool> pressEmail) : this(1)
    {
        PressM = pressM;
        PressDna = pressDna;
        MoveTo = moveTo;
        PressDelete = pressDelete;
        PressEmail = pressEmail;
    }

    internal RefAction<string, string, string, bool> PressM { get; }
    internal RefAction<string, string, string, bool> PressDna { get; }
    internal RefAction<Bitmap, int, int, bool> MoveTo { get; }
    internal RefAction<string, string, string, bool> PressDelete { get; }
    internal RefAction<string, string, string, bool> PressEmail { get; }

    public void PushDescription(SOLLETROQueueItem item)
    {
        lock (gate)
        {
            if (descriptions.Count >= maxQueue)
                throw new InvalidOperationException($"The gather queue is full ({maxQueue}).");
            descriptions.Enqueue(item);
        }
    }

    /// <summary>Takes the oldest gather off the queue; null when the queue is empty.</summary>
    public SOLLETROQueueItem PopDescription()
    {
        lock (gate)
        {
            return descriptions.Count > 0 ? descriptions.Dequeue() : null;
        }
    }
}

/// <summary>One queued gather, by the Id of its Gather_History row.</summary>
public class SOLLETROQueueItem
{
    public int GatherHistoryID { get; set; }
}
