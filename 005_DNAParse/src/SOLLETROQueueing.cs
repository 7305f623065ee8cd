namespace DNAParse;

/// <summary>
/// One gather queue per vendor (A, M, T, F, G). Each starts with room for one gather; the options
/// page sets the size from the subscription once signed in.
/// </summary>
public static class SOLLETROQueueing
{
    public static SOLLETROFactory AFactory = new SOLLETROFactory(1);

    public static SOLLETROFactory MFactory = new SOLLETROFactory(1);

    public static SOLLETROFactory TFactory = new SOLLETROFactory(1);

    public static SOLLETROFactory FFactory = new SOLLETROFactory(1);

    public static SOLLETROFactory GFactory = new SOLLETROFactory(1);
}
