/*
 * Holds five static SOLLETROFactory instances, each built from five RefAction callbacks that
 * forward to SOLLETROClient methods. Every factory fills the same slots in the same order: a
 * three-string Press…M call, a three-string Press…DNA call, a Bitmap-and-two-int MoveTo…Async
 * call, then three-string Press…Delete and PressEmail… calls. Only the letter in the client method
 * names differs between factories. The System.Drawing import supplies the Bitmap type taken by the
 * third slot.
 */
using System.Drawing;

namespace DNAParse;

/// <summary>
/// The static initializer builds all five factories at once, and each field keeps its instance for
/// the process lifetime unless something assigns a new one.
/// </summary>
public static class SOLLETROQueueing
{
    /// <summary>
    /// Every call creates a fresh SOLLETROClient. The bool result comes back through the ref
    /// argument.
    /// </summary>
    public static SOLLETROFactory AFactory = new SOLLETROFactory(
        new RefAction<string, string, string, bool>((string user, string p, string jsfilesdir, ref bool a) => { a = new SOLLETROClient().PressAM(user, p, jsfilesdir); }),
        new RefAction<string, string, string, bool>((string user, string p, string jsfilesdir, ref bool a) => { a = new SOLLETROClient().PressADNA(user, p, jsfilesdir); }),
        new RefAction<Bitmap, int, int, bool>((Bitmap m, int a, int b, ref bool t) => { t = new SOLLETROClient().MoveToAsync(m, a, b).Result; }),
        new RefAction<string, string, string,bool>((string a, string b, string e, ref bool c) => { c = new SOLLETROClient().PressADelete(a, b, e); }),
        new RefAction<string,string,string,bool>((string a, string b, string c, ref bool r) => { r = new SOLLETROClient().PressEmailAM(a, b, c); })


        );

    /// <summary>
    /// Same slot order as AFactory, bound to the M-lettered client methods, so code that switches
    /// factories calls the matching Press, MoveTo, Delete and Email variants without changing
    /// arguments.
    /// </summary>
    public static SOLLETROFactory MFactory = new SOLLETROFactory(
        new RefAction<string, string, string, bool>((string user, string p, string jsfilesdir, ref bool a) => { a = new SOLLETROClient().PressMM(user, p, jsfilesdir); }),
        new RefAction<string, string, string, bool>((string user, string p, string jsfilesdir, ref bool a) => { a = new SOLLETROClient().PressMDNA(user, p, jsfilesdir); }),
        new RefAction<Bitmap, int, int, bool>((Bitmap m, int a, int b, ref bool t) => { t = new SOLLETROClient().MoveToMAsync(m, a, b).Result; }),
        new RefAction<string, string, string, bool>((string a, string b, string e, ref bool c) => { c = new SOLLETROClient().PressMDelete(a, b, e); }),
        new RefAction<string, string, string, bool>((string a, string b, string c, ref bool r) => { r = new SOLLETROClient().PressEmailMM(a, b, c); })
        );

    /// <summary>
    /// The MoveTo slot blocks on the task's Result, so the calling thread waits for the move to
    /// finish, and a faulted task surfaces as an AggregateException there.
    /// </summary>
    public static SOLLETROFactory TFactory = new SOLLETROFactory(
        new RefAction<string, string, string, bool>((string user, string p, string jsfilesdir, ref bool a) => { a = new SOLLETROClient().PressTM(user, p, jsfilesdir); }),
        new RefAction<string, string, string, bool>((string user, string p, string jsfilesdir, ref bool a) => { a = new SOLLETROClient().PressTDNA(user, p, jsfilesdir); }),
        new RefAction<Bitmap, int, int, bool>((Bitmap m, int a, int b, ref bool t) => { t = new SOLLETROClient().MoveToTAsync(m, a, b).Result; }),
        new RefAction<string, string, string, bool>((string a, string b, string e, ref bool c) => { c = new SOLLETROClient().PressTDelete(a, b, e); }),
        new RefAction<string, string, string, bool>((string a, string b, string c, ref bool r) => { r = new SOLLETROClient().PressEmailTM(a, b, c); })
        );


    /// <summary>
    /// The F-lettered set of the five client calls, following the same slot order and ref-result
    /// convention as the factories above.
    /// </summary>
    public static SOLLETROFactory FFactory = new SOLLETROFactory(
       new RefAction<string, string, string, bool>((string user, string p, string jsfilesdir, ref bool a) => { a = new SOLLETROClient().PressFM(user, p, jsfilesdir); }),
       new RefAction<string, string, string, bool>((string user, string p, string jsfilesdir, ref bool a) => { a = new SOLLETROClient().PressFDNA(user, p, jsfilesdir); }),
       new RefAction<Bitmap, int, int, bool>((Bitmap m, int a, int b, ref bool t) => { t = new SOLLETROClient().MoveToFAsync(m, a, b).Result; }),
       new RefAction<string, string, string, bool>((string a, string b, string e, ref bool c) => { c = new SOLLETROClient().PressFDelete(a, b, e); }),
       new RefAction<string, string, string, bool>((string a, string b, string c, ref bool r) => { r = new SOLLETROClient().PressEmailFM(a, b, c); })
       );

    /// <summary>
    /// The G-lettered set; each callback constructs its own client, so no state carries over
    /// between calls through this factory.
    /// </summary>
    public static SOLLETROFactory GFactory = new SOLLETROFactory(
       new RefAction<string, string, string, bool>((string user, string p, string jsfilesdir, ref bool a) => { a = new SOLLETROClient().PressGM(user, p, jsfilesdir); }),
       new RefAction<string, string, string, bool>((string user, string p, string jsfilesdir, ref bool a) => { a = new SOLLETROClient().PressGDNA(user, p, jsfilesdir); }),
       new RefAction<Bitmap, int, int, bool>((Bitmap m, int a, int b, ref bool t) => { t = new SOLLETROClient().MoveToGAsync(m, a, b).Result; }),
       new RefAction<string, string, string, bool>((string a, string b, string e, ref bool c) => {  c = new SOLLETROClient().PressGDelete(a, b, e); }),
       new RefAction<string, string, string, bool>((string a, string b, string c, ref bool r) => { r = new SOLLETROClient().PressEmailGM(a, b, c); })
       );
}
