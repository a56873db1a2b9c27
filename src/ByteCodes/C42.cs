/*
 * Attaches a logging callback to a queue only while BoxSystem.Performance.Enable is true. Each
 * time the callback runs it logs the label, the count and the C41 start and end times, then calls
 * the optional loopTime hook.
 */
namespace lanlaNix.ByteCodes
{
    internal sealed class C42
    {
        public static D39 loop(I40 queue, string label, long times, D1 loopTime = null)
        {
            if (BoxSystem.Performance.Enable)
            {
                D39 x = new D39((self, args, msg) =>
                    {
                        Performance.Log(label,
                              times, args.startTime, args.endTime, msg);
                        if (loopTime != null)
                        {
                            loopTime();
                        }
                    });
                queue.act(x);
                return x;
            }
            // With performance logging off nothing is registered and the caller gets null.
            return null;
        }
    }
}
