/*
 * Copies a thread's culture into its UI culture, and runs delegates synchronously on the calling
 * thread.
 */
namespace BraraTia.SoundFoundation.Core.Threading;

public static class ThreadEx
{
    public static void InitializeCurrentUICulture(Thread thread)
    {
        thread.CurrentUICulture = thread.CurrentCulture;
    }
}

public class DirectInvoker
{
    public void Invoke(Action action)
    {
        action();
    }
}
