/*
 * Callback that receives the queue it runs on, a C41 holding start and end times, and a message;
 * C42 builds one that logs them.
 */
namespace lanlaNix.ByteCodes
{
    internal delegate void D39(I40 self, C41 args, string msg);
}
