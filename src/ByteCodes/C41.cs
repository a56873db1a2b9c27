/*
 * Holds a start and end time pair, which C42's callback passes to Performance.Log.
 */
namespace lanlaNix.ByteCodes
{
    internal sealed class C41
    {
        public long startTime;
        public long endTime;
    }
}
